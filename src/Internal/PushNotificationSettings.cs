/*
 * Supplies push notification settings from the application's appSettings, and each one falls back
 * to a built-in default when its key is absent. Every property calls GetSetting on each access, so
 * nothing is cached and a configuration change is seen on the next read. All values come back as
 * strings, including numeric ones such as the badge and the seconds interval, so callers convert
 * them as needed.
 */
using System.Configuration;

namespace LordeVan.XStream.Library.Internal
{
    public static class PushNotificationSettings
    {
        /// <summary>
        /// These key names are public so that other code can look up or write the same appSettings
        /// entries these properties read.
        /// </summary>
        public const string KEY_PushNotificationsSenderID = "PushNotificationsSenderID";
        public const string KEY_PushNotificationsAuthToken = "PushNotificationsAuthToken";
        public const string KEY_PushNotificationsPackageName = "PushNotificationsPackageName";
        public const string KEY_PushNotificationsAppleCert = "PushNotificationsAppleCert";
        public const string KEY_PushNotificationsAppleCertOld = "PushNotificationsAppleCertOld";
        public const string KEY_PushNotificationsAppleCertPassword = "PushNotificationsAppleCertPassword";
        public const string KEY_PushNotificationsMessage = "PushNotificationsMessage";
        public const string KEY_PushNotificationsBadge = "PushNotificationsBadge";
        public const string KEY_PushNotificationsSound = "PushNotificationsSound";
        public const string KEY_PushNotificationsSeconds = "PushNotificationsSeconds";

        public static string PushNotificationsSenderID { get { return GetSetting(KEY_PushNotificationsSenderID, "YOUR_GCM_SENDER_ID"); } }
        public static string PushNotificationsAuthToken { get { return GetSetting(KEY_PushNotificationsAuthToken, "YOUR_GCM_API_KEY"); } }
        public static string PushNotificationsPackageName { get { return GetSetting(KEY_PushNotificationsPackageName, "com.lordevan.androidpushmessaging"); } }
        /// <summary>
        /// Both certificate values are file paths that the processor hands to File.ReadAllBytes, so
        /// a relative name is resolved against the process working directory.
        /// </summary>
        public static string PushNotificationsAppleCert { get { return GetSetting(KEY_PushNotificationsAppleCert, "apns-production-new.p12"); } }
        public static string PushNotificationsAppleCertOld { get { return GetSetting(KEY_PushNotificationsAppleCertOld, "apns-production-old.p12"); } }
        public static string PushNotificationsAppleCertPassword { get { return GetSetting(KEY_PushNotificationsAppleCertPassword, "YOUR_APNS_CERT_PASSWORD"); } }
        public static string PushNotificationsMessage { get { return GetSetting(KEY_PushNotificationsMessage, "Nextstop Mobile Update Required"); } }
        public static string PushNotificationsBadge { get { return GetSetting(KEY_PushNotificationsBadge, "7"); } }
        public static string PushNotificationsSound { get { return GetSetting(KEY_PushNotificationsSound, "sound.caf"); } }
        /// <summary>
        /// This number comes back as a string, and the processor passes it to a stored procedure as
        /// an Int parameter.
        /// </summary>
        public static string PushNotificationsSeconds { get { return GetSetting(KEY_PushNotificationsSeconds, "10"); } }

        private static string GetSetting(string configKey, string defaultValue)
        {
            // The ?? only covers a missing key; a key present with an empty value returns the
            // empty string, not the default.
            return ConfigurationManager.AppSettings[configKey] ?? defaultValue;
        }
    }
}
