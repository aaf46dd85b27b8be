/*
 * Holds one plugin's settings as a string-to-string map filled from an appSettings-style XML
 * block. Its typed getters fall back to a caller's default instead of throwing. LoadSettings must
 * run before the getters, since it replaces the whole map.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace LordeVan.XStream.Library
{
    public class ConfigurationSettings : XStream.Interfaces.IXStreamPluginConfiguration
    {
        /// <summary>
        /// Keys match without regard to case, so "Timeout" and "TIMEOUT" name the same setting.
        /// </summary>
        Dictionary<String, String> dSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> Settings
        {
            get { return dSettings; }
        }

        public bool ContainsKey(string key)
        {
            return Settings.ContainsKey(key);
        }

        public String GetSetting(String strKey)
        {
            // A missing key raises KeyNotFoundException, which the catch turns into null.
            try
            {
                return Settings[strKey];
            }
            catch
            {
                return null;
            }
        }

        public String GetSetting(String key, String defaultValue)
        {
            try
            {
                return Settings[key];
            }
            catch
            {
                return defaultValue;
            }
        }

        public bool GetSetting(String key, bool defaultValue)
        {
            try
            {
                return LordeVan.Utilities.General.GeneralUtility.ParseStringToBool(Settings[key], true);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// When the key is missing, value stays null and TryParse fails, so the default is
        /// returned; "42" gives 42, while "4.2" or "abc" give the default.
        /// </summary>
        public int GetSetting(String key, int defaultValue)
        {
            int output;
            String value;

            Settings.TryGetValue(key, out value);
            if (!(int.TryParse(value, out output)))
            {
                output = defaultValue;
            }

            return output;
        }


        public char GetSetting(String key, char defaultValue)
        {
            char output;

            String c;
            Settings.TryGetValue(key, out c);
            // Only a one-character value counts; "ab" gives the default.
            if (c != null && c.Length == 1)
            {
                output = c[0];
            }
            else
            {
                output = defaultValue;
            }

            return output;
        }

        public string GetSettingNoDefault(String key)
        {
            if (!Settings.ContainsKey(key))
                MissingRequiredSetting(key);

            return Settings[key];
        }

        private void MissingRequiredSetting(String key)
        {
            throw new Exception("Missing required setting: " + key);
        }
        public void LoadSettings(string strXml)
        {
            dSettings = GetSettingsFromXML(strXml);
        }


        /// <summary>
        /// Stores the caller's dictionary itself, with whatever key comparer it was built with, so
        /// later changes through either reference are seen by both.
        /// </summary>
        public void LoadSettings(Dictionary<String, String> newSettings)
        {

            dSettings = newSettings;
        }


        public static Dictionary<string, string> GetSettingsFromXML(string xmlConfigSettings)
        {
            Dictionary<string, string> dNewSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            XmlDocument doc = new XmlDocument();

            // Malformed XML throws XmlException here. Duplicate keys, compared without case, make
            // Add throw, and an add element lacking a key or value attribute fails on the null
            // attribute.
            doc.LoadXml(xmlConfigSettings);
            foreach (XmlNode t in doc.SelectNodes("/appSettings/add"))
            {
                dNewSettings.Add(t.Attributes["key"].Value, t.Attributes["value"].Value);
            }
            return dNewSettings;
        }
    }
}
