/*
 * Small numeric, angle, unit and comparison helpers. The comparisons allow for whitespace, a
 * numeric tolerance or differences in path spelling, and angles are normalized to the half-open
 * range (-180, 180].
 */
using System;

namespace LanriLor.Utilities
{
    public static class MathUtils
    {
        public static bool Equals(double current, double? proposed, double tolerance = 1e-6)
        {
            // A null proposed value counts as equal. Otherwise the difference must be at most the
            // tolerance, so 1.0 against 1.0000005 passes with the default.
            if (proposed is null)
            {
                return true;
            }

            return Math.Abs(current - proposed.Value) <= tolerance;
        }

        public static bool StringEquals(string? a, string? b)
        {
            // Both sides are trimmed and compared case-sensitively; two nulls match, but null and
            // "" do not.
            return string.Equals(a?.Trim(), b?.Trim(), StringComparison.Ordinal);
        }

        public static bool PathEquals(string existing, string incoming)
        {
            if (string.IsNullOrWhiteSpace(existing) && string.IsNullOrWhiteSpace(incoming))
            {
                return true;
            }

            try
            {
                // GetFullPath resolves relative parts against the current directory, so
                // "a\..\b.txt" and "b.txt" compare equal. When it throws, for example on a blank
                // path, the raw strings are compared instead.
                var existingFull = System.IO.Path.GetFullPath(existing ?? string.Empty);
                var incomingFull = System.IO.Path.GetFullPath(incoming ?? string.Empty);
                return string.Equals(existingFull, incomingFull, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(existing, incoming, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static double AngleToRadians(double angleDegrees)
        {
            return angleDegrees * System.Math.PI / 180.0;
        }

        public static double RadiansToAngle(double angleRadians)
        {
            return angleRadians * 180.0 / System.Math.PI;
        }

        public static double MillimetersToMeters(double millimeters)
        {
            return millimeters / 1000.0;
        }

        public static double MetersToMillimeters(double meters)
        {
            return meters * 1000.0;
        }

        public static double NormalizeAngleDegrees(double angleDegrees)
        {
            // Worked values: 540 becomes 180, and -180 also becomes 180, since -180 itself lies
            // outside the range.
            while (angleDegrees <= -180.0)
                angleDegrees += 360.0;

            while (angleDegrees > 180.0)
                angleDegrees -= 360.0;

            return angleDegrees;
        }

        /// <summary>
        /// Weight is not clamped: with start 10 and end 20, a weight of 0.25 gives 12.5 and a
        /// weight of 2 gives 30.
        /// </summary>
        public static double Interpolate(double start, double end, double weight)
        {
            return start + (end - start) * weight;
        }
    }
}
