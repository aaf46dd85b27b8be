// Stand-in for PushSharp 2.x's PushBroker (not served; Google's and Apple's push services can't be reached): each notification is written, one file per device, to the folder named by appSettings "PushSharpDeliveryFolder", and the sent or failed event is raised.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using PushSharp.Core;

namespace PushSharp
{
    public class PushBroker
    {
        /// <summary>
        /// The appSettings key naming the folder that receives what would be sent.
        /// </summary>
        public const string DeliveryFolderSetting = "PushSharpDeliveryFolder";

        private static int fileCounter;

        private readonly List<PushServiceBase> services = new List<PushServiceBase>();

        public event ChannelCreatedDelegate OnChannelCreated;
        public event ChannelDestroyedDelegate OnChannelDestroyed;
        public event NotificationSentDelegate OnNotificationSent;
        public event NotificationFailedDelegate OnNotificationFailed;
        public event ChannelExceptionDelegate OnChannelException;
        public event ServiceExceptionDelegate OnServiceException;
        public event DeviceSubscriptionExpiredDelegate OnDeviceSubscriptionExpired;
        public event DeviceSubscriptionChangedDelegate OnDeviceSubscriptionChanged;

        /// <summary>
        /// Registers the service for its notification type; a second service for the same type throws.
        /// </summary>
        public void RegisterService(PushServiceBase service)
        {
            lock (services)
            {
                if (services.Any(s => s.NotificationType == service.NotificationType))
                {
                    throw new InvalidOperationException(string.Format("There's already a service registered to handle {0} notification types.", service.NotificationType.Name));
                }
                services.Add(service);
            }
            OnChannelCreated?.Invoke(service, service);
        }

        /// <summary>
        /// Hands the notification to the service registered for its type, which delivers it to the
        /// delivery folder; raises OnNotificationSent, or OnNotificationFailed with the reason.
        /// </summary>
        public void QueueNotification<TNotification>(TNotification notification) where TNotification : Notification
        {
            PushServiceBase service;
            lock (services)
            {
                service = services.FirstOrDefault(s => s.NotificationType == typeof(TNotification));
            }
            try
            {
                if (service == null)
                {
                    throw new IndexOutOfRangeException("There are no Registered Services that handle this type of Notification");
                }
                string folder = ConfigurationManager.AppSettings[DeliveryFolderSetting];
                if (string.IsNullOrWhiteSpace(folder))
                {
                    throw new ConfigurationErrorsException(string.Format("appSettings {0} names no delivery folder.", DeliveryFolderSetting));
                }
                List<KeyValuePair<string, string>> messages = service.Render(notification).ToList();
                Directory.CreateDirectory(folder);
                foreach (KeyValuePair<string, string> message in messages)
                {
                    string fileName = string.Format("{0}-{1:yyyyMMddHHmmssfff}-{2:D6}.json", service.Name, DateTime.UtcNow, Interlocked.Increment(ref fileCounter));
                    File.WriteAllText(Path.Combine(folder, fileName), message.Value);
                }
                OnNotificationSent?.Invoke(service, notification);
            }
            catch (Exception ex)
            {
                OnNotificationFailed?.Invoke(service, notification, ex);
            }
        }

        /// <summary>
        /// Unregisters every service. Notifications are delivered as they are queued, so none is
        /// left waiting.
        /// </summary>
        public void StopAllServices(bool waitForQueuesToFinish = true)
        {
            List<PushServiceBase> stopping;
            lock (services)
            {
                stopping = services.ToList();
                services.Clear();
            }
            foreach (PushServiceBase service in stopping)
            {
                OnChannelDestroyed?.Invoke(service);
            }
        }
    }
}
