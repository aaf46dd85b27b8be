// Stand-in for PushSharp 2.x's PushSharp.Core (not served): the notification and channel contracts, the broker's event delegates and the base of the push services.
using System;
using System.Collections.Generic;

namespace PushSharp.Core
{
    public interface INotification
    {
    }

    public interface IPushChannel
    {
    }

    public delegate void ChannelCreatedDelegate(object sender, IPushChannel pushChannel);
    public delegate void ChannelDestroyedDelegate(object sender);
    public delegate void NotificationSentDelegate(object sender, INotification notification);
    public delegate void NotificationFailedDelegate(object sender, INotification notification, Exception error);
    public delegate void ChannelExceptionDelegate(object sender, IPushChannel pushChannel, Exception error);
    public delegate void ServiceExceptionDelegate(object sender, Exception error);
    public delegate void DeviceSubscriptionExpiredDelegate(object sender, string expiredSubscriptionId, DateTime expirationDateUtc, INotification notification);
    public delegate void DeviceSubscriptionChangedDelegate(object sender, string oldSubscriptionId, string newSubscriptionId, INotification notification);

    /// <summary>
    /// A message for one or more devices of one push service.
    /// </summary>
    public abstract class Notification : INotification
    {
    }

    /// <summary>
    /// A push service registered with the broker for one notification type. Render gives, for each
    /// device the notification goes to, the text the service would send; it throws where the
    /// service would refuse the notification.
    /// </summary>
    public abstract class PushServiceBase : IPushChannel
    {
        internal abstract Type NotificationType { get; }

        internal abstract string Name { get; }

        internal abstract IEnumerable<KeyValuePair<string, string>> Render(Notification notification);

        public override string ToString()
        {
            return Name;
        }
    }
}
