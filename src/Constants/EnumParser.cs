/*
 * Turns a string into enum T, ignoring case, or null when Enum.TryParse fails.
 */
using System;

namespace LanriLor.Constants
{
    public static class EnumParser
    {
        public static T? Parse<T>(string value) where T : struct, Enum
        {
            return Enum.TryParse(value, true, out T result) ? result : null;
        }
    }
}
