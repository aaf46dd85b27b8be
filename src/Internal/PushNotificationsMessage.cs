/*
 * Models the JSON body of a push notification and maps an entity type and action to user-facing
 * text. The processor deserializes queued data into this class and reads entityType and
 * entityAction back as strings. The StringEnumConverter attributes make both fields travel as enum
 * names such as "UPDATED" rather than as numbers. getMessageByTypeAndAction returns a template or
 * null, and the templates holding {0} still need string.Format from the caller.
 */
using System;
using LordeVan.Utilities.General.ClassObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LordeVan.XStream.Library.Internal
{
    public class PushNotificationsMessage
    {
        /// <summary>
        /// The {0} placeholders in WORKORDER_UPDATED and STOPSEQUENCE_UPDATED are left for the
        /// caller to fill.
        /// </summary>
        public const string WORKORDER_UPDATED = "Workorder {0} was updated";
        public const string WORKORDER_DELETED = "Workorder was deleted";
        public const string WORKORDER_CREATED = "You have a new workorder";
        public const string MESSAGE_CREATED = "You have a new message";
        public const string LOGOUT = "You were logged out";
        public const string CHECK_IN = "You were checked into the dispatch board";
        public const string CHECK_OUT = "You were checked out of the dispatch board";
        public const string DRIVER_DEACTIVATED = "Your account has been deactivated";
        public const string STOPSEQUENCE_UPDATED = "Your stop sequence for {0} was updated";


        /// <summary>
        /// The lowercase names match the JSON keys "message", "id", "entityType" and
        /// "entityAction", which the processor also reads by string key on the iOS path, so
        /// renaming a property changes that wire format.
        /// </summary>
        public string message { get; set; }
        public string id { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ACTION entityAction { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public TYPE entityType { get; set; }
        public WSAuthenticationTypes.DriverAuthentication AuthenticatedRecipient { get; set; }

        /// <summary>
        /// Member names are what travel in JSON and what the processor passes to stored procedures
        /// through ToString, so renaming a member changes both the payload and the database values.
        /// </summary>
        public enum ACTION
        {
            CREATED,
            UPDATED,
            DELETED,
            LOGOUT,
            CHECK_IN,
            CHECK_OUT,
            DEACTIVATED
        }

        public enum TYPE
        {
            WORKORDER,
            MESSAGE,
            DRIVER,
            STOPSEQUENCE
        }

        /// <summary>
        /// Enum.Parse is case-sensitive here: "created" throws ArgumentException, and null throws
        /// ArgumentNullException. A numeric string such as "9" parses without error into a value
        /// that is not one of the named members.
        /// </summary>
        public static ACTION getActionByString(string action)
        {
            return (ACTION)Enum.Parse(typeof(ACTION), action);
        }

        /// <summary>
        /// Combinations that are not listed return null; for example (STOPSEQUENCE, CREATED) falls
        /// through the inner switch and yields null.
        /// </summary>
        public static string getMessageByTypeAndAction(TYPE  type, ACTION action)
        {
            string message = null;
            switch (type)
            {
                case TYPE.WORKORDER:
                    switch (action)
                    {
                        case ACTION.CREATED:
                            message = WORKORDER_CREATED;
                            break;
                        case ACTION.UPDATED:
                            message = WORKORDER_UPDATED;
                            break;
                        case ACTION.DELETED:
                            message = WORKORDER_DELETED;
                            break;
                    }
                    break;
                // MESSAGE ignores the action, so every action returns MESSAGE_CREATED.
                case TYPE.MESSAGE:
                    message = MESSAGE_CREATED;
                    break;
                // For DRIVER, CREATED, UPDATED and DELETED return the workorder texts; only
                // CHECK_IN, CHECK_OUT, LOGOUT and DEACTIVATED have texts of their own.
                case TYPE.DRIVER:
                    switch (action)
                    {
                        case ACTION.CREATED:
                            message = WORKORDER_CREATED;
                            break;
                        case ACTION.UPDATED:
                            message = WORKORDER_UPDATED;
                            break;
                        case ACTION.DELETED:
                            message = WORKORDER_DELETED;
                            break;
                        case ACTION.CHECK_IN:
                            message = CHECK_IN;
                            break;
                        case ACTION.CHECK_OUT:
                            message = CHECK_OUT;
                            break;
                        case ACTION.LOGOUT:
                            message = LOGOUT;
                            break;
                        case ACTION.DEACTIVATED:
                            message = DRIVER_DEACTIVATED;
                            break;
                    }
                    break;
                case TYPE.STOPSEQUENCE:
                    switch (action)
                    {
                        case ACTION.UPDATED:
                            message = STOPSEQUENCE_UPDATED;
                            break;
                    }
                    break;            
                default:
                    break;
            }

            return message;
        }
    }
}
