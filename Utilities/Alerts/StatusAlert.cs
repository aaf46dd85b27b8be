using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LordeVan.Utilities.Alerts
{
    /// <summary>
    /// A status alert queued for XStream as JSON: which entity (route stop, order or web user) it is
    /// about, which event happened, an optional address to mail instead of the entity's own, and
    /// extra values for the message placeholders.
    /// </summary>
    public class StatusAlert : IDisposable
    {
        /// <summary>
        /// The kind of row entityId points at.
        /// </summary>
        public enum EntityTypes
        {
            RouteStop,
            InetUser,
            Order
        }

        /// <summary>
        /// The event; the values are the database's EmailConfirmationType codes. Custom mails go to
        /// emailAddress only.
        /// </summary>
        public enum ActionTypes : int
        {
            Custom = -1,
            Confirmation = 0,
            POD = 1,
            Departed = 2,
            Arrive_at_Destination = 3
        }

        public EntityTypes entityType { get; set; }

        public string entityId { get; set; }

        public ActionTypes actionType { get; set; }

        public string emailAddress { get; set; }

        public Dictionary<string, string> additionalData { get; set; }

        /// <summary>
        /// Reads an alert from its JSON, e.g.
        /// {"entityType":"Order","entityId":"1001","actionType":"POD","additionalData":{"Driver":"7"}};
        /// enums may be given by name or by number. Text that holds no alert throws.
        /// </summary>
        public StatusAlert FromJSON(string json)
        {
            StatusAlert alert = JsonConvert.DeserializeObject<StatusAlert>(json ?? "");
            if (alert == null)
            {
                throw new FormatException("The status alert JSON is empty.");
            }
            return alert;
        }

        public void Dispose()
        {
            additionalData = null;
        }
    }
}
