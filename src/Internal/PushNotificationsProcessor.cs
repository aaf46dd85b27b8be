/*
 * Drains the push-notification work queue. Process fetches pending queue rows with a stored
 * procedure, sends each one as an Android (GCM) or iOS (APNs) notification through a single
 * PushSharp broker, and writes success or failure back to the queue row. A row whose URL column
 * holds serialized driver authentication goes straight to that device. Otherwise the recipients
 * are looked up by order and driver, filtered on expiry and push token, and those whose
 * notification was queued are recorded as notified. The broker registers each platform service on
 * first use and stops all of them when Process ends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using log4net;
using Newtonsoft.Json;
using PushSharp;
using PushSharp.Apple;
using PushSharp.Core;
using PushSharp.Android;
using System.Linq;
using Newtonsoft.Json.Linq;
using LordeVan.Utilities.General.ClassObjects;

namespace LordeVan.XStream.Library.Internal
{
    public class PushNotificationsProcessor
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(PushNotificationsProcessor));
        private static ILog Log { get { return _log; } }

        /// <summary>
        /// Every stored procedure call in this class goes through this object's FetchSP.
        /// </summary>
        private CxtbllAccess syradex;
        /// <summary>
        /// These are the column names of the rows returned by spGetPushNotificationsRegistration.
        /// </summary>
        private const string AuthenticatedUsersColumn_AuthenticationData = "AuthenticationData";
        private const string AuthenticatedUsersColumn_ExpirationTime = "ExpirationTime";

        /// <summary>
        /// These JSON keys are read from the notification data on the iOS path, and they must match
        /// the property names of PushNotificationsMessage.
        /// </summary>
        private const string NotificationMessageField_EntityType = "entityType";
        private const string NotificationMessageField_EntityAction = "entityAction";
        private const string NotificationMessageField_ID = "id";
        private const string NotificationMessageField_Message = "message";

        #region PushNotification Variables
        /// <summary>
        /// One broker is shared by every send within a Process call, and the GCM and Apple channels
        /// are registered on it lazily inside sendPushNotification.
        /// </summary>
        private PushBroker push;
        #endregion

        /// <summary>
        /// The handlers are attached before anything is queued so that send, failure and channel
        /// events are logged; they only log and never touch queue rows.
        /// </summary>
        public PushNotificationsProcessor()
        {
            syradex = new CxtbllAccess();

            #region PushNotification Setup
            push = new PushBroker();

            push.OnNotificationSent += Push_OnNotificationSent;
            push.OnChannelException += Push_OnChannelException;
            push.OnServiceException += Push_OnServiceException;
            push.OnNotificationFailed += Push_OnNotificationFailed;
            push.OnDeviceSubscriptionExpired += Push_OnDeviceSubscriptionExpired;
            push.OnDeviceSubscriptionChanged += Push_OnDeviceSubscriptionChanged;
            push.OnChannelCreated += Push_OnChannelCreated;
            push.OnChannelDestroyed += Push_OnChannelDestroyed;
            #endregion
        }

        public void Process()
        {
            try
            {
                string strSP = "spGetPendingQueueEntries";

                List<Parameter> paramList = new List<Parameter> { 
                    new Parameter("@ActionTypes", SqlDbType.Int, ActionTypes.PushNotifications),
                    new Parameter("@LimitByBeginProcessingTime", SqlDbType.Bit, 1)
                };

                // Only the first result table of the stored procedure is used.
                using (DataTable tblQueue = syradex.FetchSP(strSP, paramList).Tables[0])
                {
                    // Consecutive non-URL rows with the same OrderID and RemoteUsername are
                    // collapsed into one send. For rows (5,12), (5,12), (5,13), two sends happen,
                    // but all three rows are still marked complete. Only the immediately previous
                    // sent pair is compared, so non-adjacent repeats are sent again.
                    string lastId = string.Empty;
                    string lastDestAgent = string.Empty;
                    string strQueueID = string.Empty;
                    foreach (DataRow curQueueRow in tblQueue.Rows)
                    {
                        // strReturn stays null on success, which makes
                        // CompleteQueueEntryProcessing mark the row complete; any exception turns
                        // it into an error text and the retry bookkeeping runs instead.
                        string strReturn = null;

                        // A DBNull value is not null and gives "" from ToString, so null database
                        // columns end up as empty strings here.
                        strQueueID = (curQueueRow["QueueID"] != null) ? curQueueRow["QueueID"].ToString() : string.Empty;
                        try
                        {
                            // The first-attempt time is recorded before sending, so it is kept
                            // even if the send throws; MarkOriginalAttempt only logs its own
                            // failures.
                            MarkOriginalAttempt(curQueueRow);

                            //Get values
                            string strOrderID = (curQueueRow["OrderID"] != null) ? curQueueRow["OrderID"].ToString() : string.Empty;
                            string strContentType = (curQueueRow["ContentType"] != null) ? curQueueRow["ContentType"].ToString() : string.Empty;
                            string strData = (curQueueRow["Data"] != null) ? curQueueRow["Data"].ToString() : string.Empty;
                            string strRemoteUsername = (curQueueRow["RemoteUsername"] != null) ? curQueueRow["RemoteUsername"].ToString() : string.Empty;
                            // URL is cast rather than converted, so a non-string value throws
                            // InvalidCastException, and the row is recorded as a failure.
                            string strURL = (curQueueRow["URL"] is DBNull) ? null : (string) curQueueRow["URL"];

                            // A row missing any of these four values is not sent but is still
                            // marked complete as a success, because strReturn stays null.
                            if (!string.IsNullOrWhiteSpace(strOrderID) &&
                                !string.IsNullOrWhiteSpace(strContentType) &&
                                !string.IsNullOrWhiteSpace(strData) &&
                                !string.IsNullOrWhiteSpace(strRemoteUsername))
                            {

                                // A URL row bypasses the recipient lookup and the duplicate check,
                                // and it does not update lastId. The bool from
                                // sendPushNotification is ignored, so a row that queued nothing is
                                // still marked complete.
                                if (!string.IsNullOrWhiteSpace(strURL))
                                {
                                    WSAuthenticationTypes.DriverAuthentication driverAuth = JsonConvert.DeserializeObject<WSAuthenticationTypes.DriverAuthentication>(strURL);
                                    Log.Debug(string.Format("PushNotifications, PushToken: {0}, DeviceType:{1}, Data:{2}", driverAuth.PushToken, driverAuth.DeviceType, strData));
                                    sendPushNotification(driverAuth, strData);
                                }
                                else if (lastId != strOrderID || lastDestAgent != strRemoteUsername)
                                {
                                    int sendToDriverID;
                                    // If RemoteUsername is not numeric, TryParse leaves 0, and 0
                                    // is sent as @DRIVER_ID.
                                    int.TryParse(strRemoteUsername, out sendToDriverID);
                                    PushNotifications(strOrderID, strContentType, strData, sendToDriverID);

                                    // These are updated only after PushNotifications returns. That
                                    // method rethrows on error, so after a failure an identical
                                    // next row is attempted again.
                                    lastId = strOrderID;
                                    lastDestAgent = strRemoteUsername;
                                }
                                
                            }
                        }
                        catch (Exception ex)
                        {
                            string strMessage = "Error processing queue row: " + strQueueID;
                            Log.Error(strMessage, ex);
                            strReturn = strMessage;
                        }

                        // This runs outside the inner try, so every fetched row is completed or
                        // has its attempt counted, whatever happened above.
                        CompleteQueueEntryProcessing(curQueueRow, strReturn);
                    }
                }
            }
            catch (Exception ex)
            {
                // Per-row errors are handled above, so this catch only sees failures such as the
                // queue fetch itself.
                Log.Error("High Level Error in Status Alert Process", ex);
            }
            finally
            {
                // This runs even when the fetch fails. With true, StopAllServices waits for
                // already queued notifications to finish before the services stop.
                push.StopAllServices(true);
            }
        }

        /// <summary>
        /// Deserializes the data, finds the eligible recipients, tries to queue a notification for
        /// each one, and records in the database only the recipients whose notification was queued.
        /// Any error is logged and rethrown, so the caller counts the queue row as failed.
        /// </summary>
        private void PushNotifications(string OrderID, string ContentType, string Data, int sendToDriverID)
        {
            try
            {
                Log.Debug(string.Format("PushNotifications, OrderID: {0}, ContentType: {1}, Data:{2}, DriverID: {3}", OrderID, ContentType, Data, sendToDriverID));
                PushNotificationsMessage message = JsonConvert.DeserializeObject<PushNotificationsMessage>(Data);
                var pushNotificationReceipients = GetPushNotificationRecipients(OrderID, sendToDriverID, message.entityType.ToString(), message.entityAction.ToString());
                // The keys are copied with ToList because entries are removed inside the loop, and
                // removing them while enumerating the live Keys collection would throw
                // InvalidOperationException.
                foreach (var recipientID in pushNotificationReceipients.Keys.ToList())
                {
                    var auth = pushNotificationReceipients[recipientID];
                    bool sent = false;
                    // A recipient without a device type or token keeps sent false and is dropped
                    // below.
                    if (!string.IsNullOrWhiteSpace(auth.DeviceType) && !string.IsNullOrWhiteSpace(auth.PushToken))
                    {
                        try
                        {
                            sent = sendPushNotification(auth, Data);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex);
                            // After this removal, sent is still false, so the Remove below runs
                            // again on a missing key and does nothing.
                            pushNotificationReceipients.Remove(recipientID);
                        }
                    }
                    if (!sent)
                        pushNotificationReceipients.Remove(recipientID);
                }

                // The keys left here are exactly those where sendPushNotification returned true,
                // meaning the notification was handed to the broker, not that it was delivered.
                if (pushNotificationReceipients.Keys.Count> 0)
                {
                    string sp = "spUpdatePushNotificationSent";
                    // The user IDs are sent as one comma-joined string, for example "12,40".
                    List<Parameter> param = new List<Parameter>{
                        new Parameter("@UserIDs", SqlDbType.VarChar, string.Join(",", pushNotificationReceipients.Keys.ToArray())),
                        new Parameter("@ENTITY_TYPE", SqlDbType.VarChar, message.entityType.ToString(), 50),
                        new Parameter("@ENTITY_ACTION", SqlDbType.VarChar, message.entityAction.ToString(), 50)
                     };
                    syradex.FetchSP(sp, param);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns at most one DriverAuthentication per UserID, keyed by UserID, for rows that pass
        /// ShouldSendPushNotification. Rows with an empty UserID or authentication data are
        /// skipped.
        /// </summary>
        private Dictionary<string, WSAuthenticationTypes.DriverAuthentication> GetPushNotificationRecipients(string OrderID, int sendToDriverID, string entityType, string entityAction)
        {
            string sp = "spGetPushNotificationsRegistration";
            List<Parameter> param = new List<Parameter>{
                new Parameter("@PKID", SqlDbType.VarChar, OrderID, -1),
                new Parameter("@DRIVER_ID", SqlDbType.VarChar, sendToDriverID, 50),
                new Parameter("@SECONDSFROMLASTMESSAGE", SqlDbType.Int, PushNotificationSettings.PushNotificationsSeconds),
                new Parameter("@ENTITY_TYPE", SqlDbType.VarChar, entityType, 50),
                new Parameter("@ENTITY_ACTION", SqlDbType.VarChar, entityAction, 50)
                };
            Dictionary<string, WSAuthenticationTypes.DriverAuthentication> receipients = new Dictionary<string, WSAuthenticationTypes.DriverAuthentication>();

            using (var table = syradex.FetchSP(sp, param).Tables[0])
            {
                foreach (DataRow row in table.Rows)
                {
                    string userID = (row["UserID"] != null) ? row["UserID"].ToString() : string.Empty;
                    string authData = (row[AuthenticatedUsersColumn_AuthenticationData] != null) ? row[AuthenticatedUsersColumn_AuthenticationData].ToString() : string.Empty;

                    if (!string.IsNullOrWhiteSpace(userID) && !string.IsNullOrWhiteSpace(authData))
                    {
                        // The first qualifying row for a UserID wins, and later rows for the same
                        // user are ignored.
                        if (!receipients.ContainsKey(userID) && ShouldSendPushNotification(row))
                        {
                            receipients.Add(userID, JsonConvert.DeserializeObject<WSAuthenticationTypes.DriverAuthentication>(authData));
                        }
                    }
                }
            }

            return receipients;
        }

        /// <summary>
        /// Returns true once a notification has been queued on the broker, and false for unknown
        /// device types, iOS data without a message, or a failed Apple registration. It is used
        /// both for the direct URL rows and for looked-up recipients.
        /// </summary>
        private bool sendPushNotification(WSAuthenticationTypes.DriverAuthentication driverAuth, string data)
        {
            // DeviceType is upper-cased, so "android" and "Android" both match. A null DeviceType
            // throws NullReferenceException before the switch.
            switch (driverAuth.DeviceType.ToUpper())
            {
                case "ANDROID":
                    try
                    {
                        // Registration is attempted on every Android send. From the second time
                        // on, the broker throws "already registered", which is swallowed, so the
                        // service is in effect registered once per broker.
                        push.RegisterGcmService(new GcmPushChannelSettings(PushNotificationSettings.PushNotificationsSenderID, PushNotificationSettings.PushNotificationsAuthToken,
                                                                        PushNotificationSettings.PushNotificationsPackageName));
                    }
                    catch (Exception ex)
                    {
                        if (!ex.Message.Contains("There's already a service registered"))
                        {
                            _log.Error("RegisterGcmService, failed", ex);
                        }
                    }
                    // The whole data string goes to GCM as the JSON payload without change, and
                    // any registration failure above is logged without stopping the queueing.
                    push.QueueNotification(new GcmNotification().ForDeviceRegistrationId(driverAuth.PushToken).WithJson(data));
                    return true;

                case "IOS":
                    // Empty data leaves an empty object with no "message", so nothing is sent and
                    // the method returns false. Data that is not a JSON object makes JObject.Parse
                    // throw.
                    JObject jObject = new JObject();
                    if (!string.IsNullOrWhiteSpace(data))
                    {
                        jObject = JObject.Parse(data);
                    }

                    string alert = jObject[NotificationMessageField_Message] != null ? jObject[NotificationMessageField_Message].ToString() : string.Empty;
                    if (!string.IsNullOrWhiteSpace(alert))
                    {
                        bool valid = true;
                        // Any AppVersion starting with "2.0", such as "2.0.3", selects the old
                        // certificate file, and every other value or a blank one selects the new
                        // one. A missing file throws out of this method.
                        byte[] appleCert = File.ReadAllBytes((!string.IsNullOrWhiteSpace(driverAuth.AppVersion) && driverAuth.AppVersion.StartsWith("2.0")) ?
                            PushNotificationSettings.PushNotificationsAppleCertOld : PushNotificationSettings.PushNotificationsAppleCert);
                        try
                        {
                            push.RegisterAppleService(new ApplePushChannelSettings(true, appleCert, PushNotificationSettings.PushNotificationsAppleCertPassword, true));
                        }
                        catch (Exception ex)
                        {
                            // Only an "already registered" error is treated as success; any other
                            // registration error makes valid false, and the method then returns
                            // false without queueing.
                            if (!ex.Message.Contains("There's already a service registered"))
                            {
                                valid = false;
                                _log.Error("RegisterAppleService failed", ex);
                            }
                        }

                        if (valid)
                        {
                            AppleNotificationPayload payload = new AppleNotificationPayload
                            {
                                Alert = new AppleNotificationAlert
                                {
                                    Body = alert
                                },
                                Sound = "default"
                            };

                            // Only the entity fields present in the data are copied as custom
                            // keys, so the app receives the entity action, type and id next to the
                            // alert text.
                            if (jObject[NotificationMessageField_EntityAction] != null)
                            {
                                payload.AddCustom(NotificationMessageField_EntityAction, jObject[NotificationMessageField_EntityAction]);
                            }

                            if (jObject[NotificationMessageField_EntityType] != null)
                            {
                                payload.AddCustom(NotificationMessageField_EntityType, jObject[NotificationMessageField_EntityType]);
                            }

                            if (jObject[NotificationMessageField_ID] != null)
                            {
                                payload.AddCustom(NotificationMessageField_ID, jObject[NotificationMessageField_ID]);
                            }

                            push.QueueNotification(new AppleNotification()
                                                            .ForDeviceToken(driverAuth.PushToken)
                                                            .WithPayload(payload)
                                                            );
                            return true;
                        }
                    }
                    // The iOS cases that queued nothing end here and return false.
                    break;
            }
            return false;
        }

        /// <summary>
        /// Returns true when the row has parseable authentication JSON with a non-empty PushToken
        /// and has not expired. For example, an ExpirationTime one minute before DateTime.Now gives
        /// false. An unparseable ExpirationTime is ignored, and the row can still pass.
        /// </summary>
        private bool ShouldSendPushNotification(DataRow row)
        {
            try
            {
                string authData = (row[AuthenticatedUsersColumn_AuthenticationData] != null) ? row[AuthenticatedUsersColumn_AuthenticationData].ToString() : string.Empty;
                string expirationTime = (row[AuthenticatedUsersColumn_ExpirationTime] != null) ? row[AuthenticatedUsersColumn_ExpirationTime].ToString() : string.Empty;

                if (string.IsNullOrWhiteSpace(authData))
                {
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(expirationTime))
                {
                    DateTime expiry = DateTime.MinValue;

                    if (DateTime.TryParse(expirationTime, out expiry))
                    {
                        // Expiry is compared against local DateTime.Now, and it counts as expired
                        // at the exact expiry instant.
                        if (DateTime.Now.CompareTo(expiry) >= 0)
                        {
                            return false;
                        }
                    }
                }

                //verify the authData is valid, has no new lines or other binary data that will be unsendable json
                try
                {
                    // Parsing here rejects data that is not a JSON object, so such a row never
                    // reaches deserialization or sending.
                    JObject jObject = JObject.Parse(authData);

                    string pushToken = (jObject["PushToken"] != null) ? jObject["PushToken"].ToString() : string.Empty;

                    if (string.IsNullOrWhiteSpace(pushToken))
                    {
                        return false;
                    }
                }
                catch
                {
                    //couldn't even parse, so invalid anyway
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any other error, such as a missing column, is logged and treated as "do not
                // send".
                Log.Error(ex);
                return false;
            }
        }

        #region PushNotification Event Handlers
        /// <summary>
        /// Every broker event below only logs; delivery failures and expired subscriptions do not
        /// change queue rows or registrations.
        /// </summary>
        private void Push_OnChannelDestroyed(object sender)
        {
            Log.Info("PushNotifications: Channel destroyed for " + sender);
        }

        private void Push_OnChannelCreated(object sender, IPushChannel pushChannel)
        {
            Log.Info("PushNotifications: Channel created for " + sender);
        }

        private void Push_OnDeviceSubscriptionChanged(object sender, string oldSubscriptionId, string newSubscriptionId, INotification notification)
        {
            Log.Info("PushNotifications: Device Registration Changed:  Old-> " + oldSubscriptionId + "  New-> " + newSubscriptionId + " -> " + notification);
        }

        private void Push_OnDeviceSubscriptionExpired(object sender, string expiredDeviceSubscriptionId, DateTime expirationDateUtc, INotification notification)
        {
            Log.Info("PushNotifications: Device Subscription Expired: " + sender + " -> " + expiredDeviceSubscriptionId);
        }

        private void Push_OnNotificationFailed(object sender, INotification notification, Exception notificationFailureException)
        {
            // The exception's Message is read directly, so a null exception here would throw
            // inside the handler.
            Log.Warn("PushNotifications: Failure: " + sender + " -> " + notificationFailureException.Message + " -> " + notification);
        }

        private void Push_OnServiceException(object sender, Exception exception)
        {
            Log.Error("PushNotifications: Service Exception: " + sender + " -> " + exception);
        }

        private void Push_OnChannelException(object sender, IPushChannel pushChannel, Exception exception)
        {
            Log.Error("PushNotifications: Channel Exception: " + sender + " -> " + exception);
        }

        private void Push_OnNotificationSent(object sender, INotification notification)
        {
            Log.Info("PushNotifications: Sent: " + sender + " -> " + notification);
        }
        #endregion

        #region Execution Plan Handlers
        /// <summary>
        /// Stamps LastAttempted and OriginalAttemptTime only while OriginalAttemptTime is still
        /// null, so retries keep the first attempt time. Errors are logged and not rethrown, so
        /// processing of the row continues.
        /// </summary>
        private void MarkOriginalAttempt(DataRow row)
        {
            try
            {
                if (row.IsNull("OriginalAttemptTime"))
                {
                    string strSP = "spUpdateQueueEntry";

                    List<Parameter> paramList = new List<Parameter> { 
                        new Parameter("@QueueId", SqlDbType.Int, row["QueueID"]),
                        new Parameter("@LastAttempted", SqlDbType.DateTime, GeneralUtility.SyradexNow()),
                        new Parameter("@OriginalAttemptTime", SqlDbType.DateTime, GeneralUtility.SyradexNow())
                    };

                    syradex.FetchSP(strSP, paramList);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// An empty or null result marks the row complete with success. Otherwise NumAttempts is
        /// incremented and the result text stored. Once the stored count before this attempt is 11
        /// or more, the row is also closed with Success 0, so a row holding 11 is written as 12 and
        /// not retried. A null count is read as 0 and written as 1.
        /// </summary>
        private void CompleteQueueEntryProcessing(DataRow row, string strResult)
        {
            try
            {
                if (string.IsNullOrEmpty(strResult))
                {
                    //success
                    string strSP = "spMarkQueueEntryComplete";

                    List<Parameter> paramList = new List<Parameter> { 
                        new Parameter("@QueueId", SqlDbType.Int, row["QueueID"]),
                        new Parameter("@Success", SqlDbType.Bit, 1)
                    };

                    syradex.FetchSP(strSP, paramList);
                }
                else
                {
                    //failure
                    int iAttempts = int.Parse(row.IsNull("NumAttempts") ? "0" : row["NumAttempts"].ToString());

                    string strSP = "spUpdateQueueEntry";

                    List<Parameter> paramList = new List<Parameter> { 
                        new Parameter("@QueueId", SqlDbType.Int, row["QueueID"]),
                        new Parameter("@LastAttempted", SqlDbType.DateTime, GeneralUtility.SyradexNow()),
                        new Parameter("@NumAttempts", SqlDbType.Int, iAttempts + 1),
                        new Parameter("@LastResult", SqlDbType.VarChar, strResult)
                    };

                    syradex.FetchSP(strSP, paramList);

                    if (iAttempts >= 11)
                    {
                        string strSP1 = "spMarkQueueEntryComplete";

                        List<Parameter> paramList1 = new List<Parameter> { 
                            new Parameter("@QueueId", SqlDbType.Int, row["QueueID"]),
                            new Parameter("@Success", SqlDbType.Bit, 0)
                        };

                        syradex.FetchSP(strSP1, paramList1);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
        #endregion
    }
}
