/*
 * Compares doubles within a tolerance, strings after trimming, and paths by their resolved full
 * paths, ignoring case.
 */
using System;

namespace LanriLor.Utilities
{
    public static class ComparisonUtils
    {
        public static bool Equals(double current, double? proposed, double tolerance = 0.000001)
        {
            if (!proposed.HasValue) return true; // treat absence as equal-to-ignore
            // With the default tolerance, 1.0 matches 1.0000005 but not 1.00001.
            return Math.Abs(current - proposed.Value) <= tolerance;
        }

        public static bool StringEquals(string a, string b)
        {
            // Trimming makes " a " equal "a"; two nulls are equal, but null and "" are not.
            return string.Equals(a?.Trim(), b?.Trim(), StringComparison.Ordinal);
        }

        public static bool PathEquals(string existing, string incoming)
        {
            // Blank on both sides counts as equal without resolving.
            if (string.IsNullOrWhiteSpace(existing) && string.IsNullOrWhiteSpace(incoming)) return true;
            try
            {
                var existingFull = System.IO.Path.GetFullPath(existing ?? string.Empty);
                var incomingFull = System.IO.Path.GetFullPath(incoming ?? string.Empty);
                return string.Equals(existingFull, incomingFull, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // If resolving either path throws, the raw inputs are compared, ignoring case.
                return string.Equals(existing, incoming, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
