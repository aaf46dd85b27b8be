using System;

namespace LordeVan.Utilities.General
{
    /// <summary>
    /// Typed enum parsing.
    /// </summary>
    public static class EnumUtility
    {
        /// <summary>
        /// Parses a member name, a number or a comma-separated list of flags, ignoring case; text that
        /// names no member throws ArgumentException.
        /// </summary>
        public static T Parse<T>(string value) where T : struct
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }
    }
}
