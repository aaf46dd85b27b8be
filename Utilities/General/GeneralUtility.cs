using System;
using System.Linq;

namespace LordeVan.Utilities.General
{
    /// <summary>
    /// Parsing and text helpers shared by the XStream library and its plugins.
    /// </summary>
    public static class GeneralUtility
    {
        /// <summary>
        /// Reads yes/no text ("true", "1", "yes", "y", "on" and their opposites, case ignored);
        /// anything else is false.
        /// </summary>
        public static bool ParseStringToBool(string value)
        {
            return ParseStringToBool(value, false, false);
        }

        /// <summary>
        /// As ParseStringToBool(value), but text that is not yes/no throws when blnThrowErrors is set.
        /// </summary>
        public static bool ParseStringToBool(string value, bool blnThrowErrors)
        {
            return ParseStringToBool(value, blnThrowErrors, false);
        }

        /// <summary>
        /// As ParseStringToBool(value, blnThrowErrors), but text that is not yes/no gives defaultValue.
        /// </summary>
        public static bool ParseStringToBool(string value, bool blnThrowErrors, bool defaultValue)
        {
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                case "true":
                case "1":
                case "yes":
                case "y":
                case "on":
                    return true;
                case "false":
                case "0":
                case "no":
                case "n":
                case "off":
                    return false;
                default:
                    if (blnThrowErrors)
                    {
                        throw new FormatException(string.Format("'{0}' is not a yes/no value.", value));
                    }
                    return defaultValue;
            }
        }

        /// <summary>
        /// Drops the control characters (all but tab, CR and LF) that neither SQL text nor XML can hold.
        /// </summary>
        public static string SanitizeForSQL(string value)
        {
            return value == null ? null : new string(value.Where(c => c >= ' ' || c == '\t' || c == '\r' || c == '\n').ToArray());
        }
    }
}
