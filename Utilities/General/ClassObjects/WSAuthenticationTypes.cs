using Newtonsoft.Json;

namespace LordeVan.Utilities.General.ClassObjects
{
    /// <summary>
    /// The authentication data that web service clients register with.
    /// </summary>
    public static class WSAuthenticationTypes
    {
        /// <summary>
        /// A driver's device registration, stored as JSON.
        /// </summary>
        public class DriverAuthentication
        {
            [JsonProperty("PushToken")]
            public string PushToken { get; set; }

            [JsonProperty("DeviceType")]
            public string DeviceType { get; set; }

            [JsonProperty("AppVersion")]
            public string AppVersion { get; set; }
        }
    }
}
