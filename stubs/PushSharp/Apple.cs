// Stand-in for PushSharp 2.x's Apple Push Notification Service part (not served; APNS can't be reached): loads the channel's certificate and renders, per device token, the payload APNS would get.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PushSharp.Core;

namespace PushSharp.Apple
{
    public class ApplePushChannelSettings
    {
        /// <summary>
        /// Loads the PKCS#12 certificate (a wrong password throws).
        /// </summary>
        public ApplePushChannelSettings(bool production, byte[] certificateData, string certificateFilePwd, bool disableCertificateCheck)
        {
            // The disableCertificateCheck argument is ignored, so the certificate is never
            // compared with the production or sandbox choice; PushSharp makes that check unless
            // the flag is set.
            Certificate = new X509Certificate2(certificateData, certificateFilePwd);
            Host = production ? "gateway.push.apple.com" : "gateway.sandbox.push.apple.com";
        }

        public X509Certificate2 Certificate { get; private set; }

        public string Host { get; private set; }
    }

    public class AppleNotificationAlert
    {
        public string Body { get; set; }
    }

    public class AppleNotificationPayload
    {
        private readonly List<KeyValuePair<string, object[]>> customItems = new List<KeyValuePair<string, object[]>>();

        public AppleNotificationAlert Alert { get; set; }

        public string Sound { get; set; }

        public void AddCustom(string key, params object[] values)
        {
            customItems.Add(new KeyValuePair<string, object[]>(key, values));
        }

        /// <summary>
        /// The JSON APNS gets: "aps" with alert and sound, then each custom key (one value as itself,
        /// several as an array).
        /// </summary>
        public string ToJson()
        {
            JObject aps = new JObject();
            if (Alert != null && Alert.Body != null)
            {
                aps["alert"] = Alert.Body;
            }
            if (!string.IsNullOrEmpty(Sound))
            {
                aps["sound"] = Sound;
            }
            JObject json = new JObject { ["aps"] = aps };
            foreach (KeyValuePair<string, object[]> item in customItems)
            {
                json[item.Key] = item.Value.Length == 1 ? JToken.FromObject(item.Value[0]) : new JArray(item.Value.Select(JToken.FromObject));
            }
            return json.ToString(Formatting.None);
        }
    }

    public class AppleNotification : Notification
    {
        public string DeviceToken { get; set; }

        public AppleNotificationPayload Payload { get; set; }
    }

    public class ApplePushService : PushServiceBase
    {
        private const int MaxPayloadBytes = 2048;

        private readonly ApplePushChannelSettings settings;

        public ApplePushService(ApplePushChannelSettings settings)
        {
            this.settings = settings;
        }

        internal override Type NotificationType { get { return typeof(AppleNotification); } }

        internal override string Name { get { return "apns"; } }

        internal override IEnumerable<KeyValuePair<string, string>> Render(Notification notification)
        {
            AppleNotification apple = (AppleNotification)notification;
            string token = apple.DeviceToken ?? "";
            if (token.Length != 64 || !token.All(Uri.IsHexDigit))
            {
                throw new ArgumentException("Invalid device token: APNS takes 64 hex digits.");
            }
            string payload = (apple.Payload ?? new AppleNotificationPayload()).ToJson();
            if (Encoding.UTF8.GetByteCount(payload) > MaxPayloadBytes)
            {
                throw new ArgumentException("The payload is longer than APNS takes (" + MaxPayloadBytes + " bytes).");
            }
            // This renders a JSON record of the gateway, the certificate subject, the token and
            // the payload. PushSharp instead writes the binary APNS frame to the gateway over TLS.
            JObject message = new JObject
            {
                ["gateway"] = settings.Host + ":2195",
                ["certificate"] = settings.Certificate.Subject,
                ["deviceToken"] = token,
                ["payload"] = JObject.Parse(payload)
            };
            return new[] { new KeyValuePair<string, string>(token, message.ToString(Formatting.None)) };
        }
    }

    public static class AppleExtensions
    {
        public static void RegisterAppleService(this PushBroker broker, ApplePushChannelSettings channelSettings)
        {
            broker.RegisterService(new ApplePushService(channelSettings));
        }

        public static AppleNotification ForDeviceToken(this AppleNotification notification, string deviceToken)
        {
            notification.DeviceToken = deviceToken;
            return notification;
        }

        public static AppleNotification WithPayload(this AppleNotification notification, AppleNotificationPayload payload)
        {
            notification.Payload = payload;
            return notification;
        }
    }
}
