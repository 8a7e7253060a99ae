/*
 * Wraps double and int TryParse with the invariant culture, so the decimal point is '.' whatever
 * the user's locale, and adds OrDefault variants that return a fallback instead of reporting
 * failure.
 */
using System.Globalization;

namespace LanriLor.Utilities
{
    public static class ParseUtils
    {
        public static bool TryParseDoubleInvariant(this string value, out double parsedValue, NumberStyles style = NumberStyles.Float)
        {
            return double.TryParse(value, style, CultureInfo.InvariantCulture, out parsedValue);
        }

        public static double ParseDoubleInvariantOrDefault(
            string value,
            double defaultValue = 0.0,
            NumberStyles style = NumberStyles.Float)
        {
            // With the default Float style, "1.5" yields 1.5, while "1,5" or null fails and
            // returns defaultValue.
            return TryParseDoubleInvariant(value, out double parsedValue, style)
                ? parsedValue
                : defaultValue;
        }

        public static bool TryParseIntInvariant(string value, out int parsedValue, NumberStyles style = NumberStyles.Integer)
        {
            return int.TryParse(value, style, CultureInfo.InvariantCulture, out parsedValue);
        }

        public static int ParseIntInvariantOrDefault(
            string value,
            int defaultValue = 0,
            NumberStyles style = NumberStyles.Integer)
        {
            return TryParseIntInvariant(value, out int parsedValue, style)
                ? parsedValue
                : defaultValue;
        }
    }
}
