namespace LordeVan.XStream.Library.Tools
{
    /// <summary>
    /// Base class for all executed task logic. Handles configuration and batch contact.
    /// </summary>
    public class Tool
    {
        /// <summary>
        /// Tool Configuration.
        /// </summary>
        private ConfigurationSettings configuration = new ConfigurationSettings();
        /// <summary>
        /// Tool Configuration Settings.
        /// </summary>
        public ConfigurationSettings Configuration
        {
            get { return this.configuration; }
        }

        /// <summary>
        /// Get Setting Missing Message
        /// </summary>
        /// <param name="setting">The setting name</param>
        /// <returns>String message indicating the setting is missing/</returns>
        public static string GetMissingSettingMsg(string setting)
        {
            return "Required X Stream Definition setting not provided: " + setting;
        }

        /// <summary>
        /// Indicates whether a setting is present.
        /// </summary>
        /// <param name="settingKey">The KeyName of the setting.</param>
        /// <returns>Value indicating whether or not the item exists.</returns>
        /// <remarks>Case sensitive</remarks>
        public bool SettingExists(string settingKey)
        {
            // The lookup is case-sensitive only if the settings dictionary uses an ordinal
            // comparer.
            return this.Configuration.Settings.ContainsKey(settingKey);
        }

        /// <summary>
        /// Get the value of a setting, if it exists. Otherwise, return null.
        /// </summary>
        /// <param name="key">The setting key.</param>
        /// <returns>The string value of the setting.</returns>
        public string GetSetting(string key)
        {
            string val = null;
            if(SettingExists(key))
            val = this.Configuration.Settings[key];
            return val;
        }

    }
}
