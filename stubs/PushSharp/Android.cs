// Stand-in for PushSharp 2.x's Google Cloud Messaging part (not served; GCM can't be reached): renders the JSON body GCM's HTTP endpoint would get, one per registration id.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PushSharp.Core;

namespace PushSharp.Android
{
    public class GcmPushChannelSettings
    {
        public GcmPushChannelSettings(string senderId, string senderAuthToken, string optionalApplicationIdPackageName)
        {
            SenderID = senderId;
            SenderAuthToken = senderAuthToken;
            ApplicationIdPackageName = optionalApplicationIdPackageName;
        }

        public string SenderID { get; private set; }

        public string SenderAuthToken { get; private set; }

        public string ApplicationIdPackageName { get; private set; }
    }

    public class GcmNotification : Notification
    {
        public List<string> RegistrationIds { get; } = new List<string>();

        public string JsonData { get; set; }
    }

    public class GcmPushService : PushServiceBase
    {
        private readonly GcmPushChannelSettings settings;

        public GcmPushService(GcmPushChannelSettings settings)
        {
            this.settings = settings;
        }

        internal override Type NotificationType { get { return typeof(GcmNotification); } }

        internal override string Name { get { return "gcm"; } }

        internal override IEnumerable<KeyValuePair<string, string>> Render(Notification notification)
        {
            GcmNotification gcm = (GcmNotification)notification;
            if (string.IsNullOrWhiteSpace(settings.SenderAuthToken))
            {
                throw new UnauthorizedAccessException("GCM needs the sender's API key.");
            }
            if (gcm.RegistrationIds.Count == 0)
            {
                throw new ArgumentException("The GCM notification has no registration id.");
            }
            JObject data = string.IsNullOrEmpty(gcm.JsonData) ? new JObject() : JObject.Parse(gcm.JsonData);
            List<KeyValuePair<string, string>> messages = new List<KeyValuePair<string, string>>();
            // Each registration id gets its own message with a one-element registration_ids array.
            // PushSharp sends all the ids of a notification together in the registration_ids of
            // one request.
            foreach (string registrationId in gcm.RegistrationIds)
            {
                JObject body = new JObject { ["registration_ids"] = new JArray(registrationId) };
                if (!string.IsNullOrEmpty(settings.ApplicationIdPackageName))
                {
                    body["restricted_package_name"] = settings.ApplicationIdPackageName;
                }
                body["data"] = data;
                messages.Add(new KeyValuePair<string, string>(registrationId, body.ToString(Formatting.None)));
            }
            return messages;
        }
    }

    public static class GcmExtensions
    {
        public static void RegisterGcmService(this PushBroker broker, GcmPushChannelSettings channelSettings)
        {
            broker.RegisterService(new GcmPushService(channelSettings));
        }

        public static GcmNotification ForDeviceRegistrationId(this GcmNotification notification, string deviceRegistrationId)
        {
            notification.RegistrationIds.Add(deviceRegistrationId);
            return notification;
        }

        /// <summary>
        /// Sets the data sent to the app; text that is not a JSON object throws.
        /// </summary>
        public static GcmNotification WithJson(this GcmNotification notification, string json)
        {
            JObject.Parse(json);
            notification.JsonData = json;
            return notification;
        }
    }
}
