/*
 * Drains a database queue of row-change records and, for each record, runs follow-up stored
 * procedures and queues push notifications. Process fetches the queue once, rebuilds each row's
 * before and after column values from its DeletedXML and InsertedXML attribute lists, infers
 * INSERT, UPDATE or DELETE from their lengths, and branches on the source table name. Each branch
 * picks recipients with the static change-detection helpers, GetDriversForOrder and isActiveOrder,
 * then calls GeneratePushNotification, which drops stale or self-made changes and writes the rest
 * to a push queue procedure. All database work goes through the one access object created in the
 * constructor. A queue row is deleted once its branch and procedures have been attempted, even if
 * they failed.
 */
using static LordeVan.XStream.Library.Log;
using LordeVan.Utilities.General;
using Newtonsoft.Json;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using static LordeVan.Utilities.General.ClassObjects.WSAuthenticationTypes;

namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// Holds no per-record state between queue rows apart from METHOD_NAME and the shared access
    /// object, so one instance can run Process repeatedly.
    /// </summary>
    public class PostProcess
    {
        /// <summary>
        /// Procedure read by GetDriversForOrder to list the drivers attached to an order.
        /// </summary>
        private const string SP_GET_ORDER_DRIVERS = "spGetOrderDrivers";
        private const string DRIVER_UPDATED_BY_PREFIX = "driver ";

        /// <summary>
        /// One row from the order-drivers procedure; Process sorts these by createdWhen and
        /// notifies only the newest driver.
        /// </summary>
        private class OrderDriver
        {
            public OrderDriver() { }

            public OrderDriver(int driverId, DateTime createdWhen)
            {
                this.driverId = driverId;
                this.createdWhen = createdWhen;
            }

            public int driverId { get; set; }

            public DateTime createdWhen { get; set; }
        }

        /// <summary>
        /// Scalar query read by isActiveOrder; its single cell is cast straight to bool, so the
        /// function must return a bit value.
        /// </summary>
        private static readonly string SQL_IS_ACTIVE_ORDER = "select dbo.func_is_active_order(@PKID)";
        private static readonly ILog _log = log4net.LogManager.GetLogger(typeof(PostProcess));

        /// <summary>
        /// Created once in the constructor and used by every query in the class, including the
        /// helper methods called from Process.
        /// </summary>
        private CxtbllAccess syradex = null;
        private static ILog Log
        {
            get
            {
                return _log;
            }
        }

        /// <summary>
        /// Shorthand that logs at Information level with the current METHOD_NAME prefix.
        /// </summary>
        private void myLog(string message)
        {
            myLog(message, LogEntryType.Information);
        }

        /// <summary>
        /// Only Information and Error are handled; any other LogEntryType value falls through the
        /// switch and nothing is written.
        /// </summary>
        private void myLog(string message, LogEntryType type)
        {
            switch (type)
            {
                case LogEntryType.Information:
                    // The prefix comes from METHOD_NAME, so messages written by Process carry
                    // "Process" and messages from the constructor carry the constructor label.
                    Log.Info(string.Format("{0} - {1}", METHOD_NAME, message));
                    break;
                case LogEntryType.Error:
                    Log.Error(string.Format("{0} - {1}", METHOD_NAME, message));
                    break;
            }
        }
        /// <summary>
        /// Set at the start of the constructor and of Process; helper methods log through _log
        /// directly and do not change it.
        /// </summary>
        private string METHOD_NAME = "";

        /// <summary>
        /// Builds the access object that every later query depends on; a failure is logged and
        /// rethrown, so no instance is left without one.
        /// </summary>
        public PostProcess()
        {

            METHOD_NAME = "PostProcess constructor";
            try
            {
                syradex = new CxtbllAccess();
            }
            catch (Exception ex)
            {
                myLog(string.Format("Failed to created cxtbllAccess, error: {0}", ex.Message));
                throw;
            }
        }

        /// <summary>
        /// Handles every row returned by one queue fetch; a failure on one row is logged and the
        /// loop moves on to the next row.
        /// </summary>
        public void Process()
        {
            METHOD_NAME = "Process";
            try
            {
                myLog(string.Format("Enter"));

                string sp = "spGetPostProcessQueue";
                myLog(sp);
                // Only the first table of the result is read; an exception here is caught by the
                // outer handler, which skips the whole batch.
                using (DataTable dt = syradex.FetchNonSP(sp).Tables[0])
                {
                    myLog(string.Format("spGetPostProcessQueue.Rows.Count: {0}", dt.Rows.Count));
                    foreach (DataRow dr in dt.Rows)
                    {
                        try
                        {
                            // Each queue row starts from empty values, so nothing from the
                            // previous row leaks into its trigger type or change dictionaries.
                            string PKID = string.Empty;
                            string TablePKID = string.Empty;
                            string TableName = string.Empty;
                            string DeletedXML = string.Empty;
                            string InsertedXML = string.Empty;
                            DateTime updateTime = DateTime.MinValue;
                            XmlDocument xmlDoc = new XmlDocument();
                            // With no resolver, LoadXml does not fetch external DTDs or entities
                            // referenced by the queued XML.
                            xmlDoc.XmlResolver = null;

                            // Map column name to value as text, built from the attributes of the
                            // single row element; a column absent from one side is what the check
                            // helpers treat as a null value there.
                            Dictionary<string, string> deletedItems = new Dictionary<string, string>();
                            Dictionary<string, string> insertedItems = new Dictionary<string, string>();

                            // Procedures queued by the table switch; all of them receive the same
                            // three parameters built below.
                            List<string> sps = new List<string>();
                            string TriggerType;
                            List<Parameter> parameters;
                            try
                            {
                                // A missing required column throws, which jumps to the per-row
                                // handler and skips the queue delete for this row.
                                PKID = dr["PKID"].ToString();
                            }
                            catch (Exception ex)
                            {
                                throw new Exception(string.Format("Failed to get PKID, error: {0}", ex.Message));
                            }

                            try
                            {
                                TablePKID = dr["TablePKID"].ToString();
                            }
                            catch (Exception ex)
                            {
                                throw new Exception(string.Format("Failed to get TablePKID, error: {0}", ex.Message));
                            }

                            try
                            {
                                TableName = dr["TableName"].ToString();
                            }
                            catch (Exception ex)
                            {
                                throw new Exception(string.Format("Failed to get TableName, error: {0}", ex.Message));
                            }

                            try
                            {
                                // The value is turned into text and parsed back with the current
                                // culture, then used by GeneratePushNotification to drop changes
                                // older than five minutes.
                                updateTime = DateTime.Parse(dr["UpdateTime"].ToString());
                            }
                            catch (Exception ex)
                            {
                                throw new Exception(string.Format("Failed to get UpdateTime, error: {0}", ex.Message));
                            }

                            try
                            {
                                // A failure here is only logged and leaves DeletedXML empty, which
                                // the trigger logic below reads as having no before image.
                                DeletedXML = LordeVan.Utilities.General.GeneralUtility.SanitizeForSQL(dr["DeletedXML"].ToString());
                            }
                            catch (Exception ex)
                            {
                                myLog(string.Format("Failed to get deletedXML, error: {0}", ex.Message));
                                // If this happens then it may be that there are no changes or maybe this was an insert transaction
                            }

                            try
                            {
                                // Same handling as the deleted side: an unreadable InsertedXML
                                // stays empty and counts as having no after image.
                                InsertedXML = LordeVan.Utilities.General.GeneralUtility.SanitizeForSQL(dr["InsertedXML"].ToString());
                            }
                            catch (Exception ex)
                            {
                                myLog(string.Format("Failed to get insertedXML, error: {0}", ex.Message));
                                // If this happens then it may be that there are no changes or maybe this was a delete transaction
                            }

                            // Ten characters is the cutoff for a side having data. For example,
                            // DeletedXML "" (length 0) with InsertedXML of 16 characters gives
                            // INSERT; both sides over 10 give UPDATE; both empty, or a side of
                            // exactly 10, also falls back to UPDATE.
                            TriggerType = "UPDATE";
                            if (DeletedXML.Length < 10 && InsertedXML.Length > 10)
                            {
                                TriggerType = "INSERT";
                            }
                            else if (DeletedXML.Length > 10 && InsertedXML.Length < 10)
                            {
                                TriggerType = "DELETE";
                            }

                            // Read all the attributes
                            try
                            {
                                // The root must be an element named row; if it is missing, the
                                // attribute loop throws and the row fails without being removed
                                // from the queue.
                                if (!string.IsNullOrEmpty(DeletedXML))
                                {
                                    xmlDoc.LoadXml(DeletedXML);
                                    foreach (XmlAttribute attr in xmlDoc["row"].Attributes)
                                    {
                                        deletedItems.Add(attr.Name, attr.Value);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new Exception(string.Format("Failed to get DeletedXML attributes, error: {0}", ex.Message));
                            }

                            try
                            {
                                if (!string.IsNullOrEmpty(InsertedXML))
                                {
                                    // The same XmlDocument is reused; LoadXml replaces the content
                                    // loaded from DeletedXML before the inserted attributes are
                                    // read.
                                    xmlDoc.LoadXml(InsertedXML);
                                    foreach (XmlAttribute attr in xmlDoc["row"].Attributes)
                                    {
                                        insertedItems.Add(attr.Name, attr.Value);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new Exception(string.Format("Failed to get InsertedXML attributes, error: {0}", ex.Message));
                            }
                            try
                            {
                                // Everything from here through the procedure loop shares one
                                // handler, so an exception inside the table switch also skips
                                // every procedure queued for this row, but the queue delete below
                                // still runs.
                                parameters = new List<Parameter>();
                                sps = new List<string>();

                                // TablePKID is passed as a decimal order id to every queued
                                // procedure, whichever table the change came from.
                                parameters.Add(new Parameter("@OrderID", SqlDbType.Decimal, TablePKID));
                                parameters.Add(new Parameter("@TriggerType", SqlDbType.VarChar, TriggerType));
                                parameters.Add(new Parameter("@PostProcessQueueID", SqlDbType.VarChar, PKID));

                                // Prefers the after image's UpdatedBy, falls back to the before
                                // image, and ends up empty when neither side has the column.
                                string updatedBy = insertedItems.ContainsKey("UpdatedBy") ? insertedItems["UpdatedBy"].ToString() : deletedItems.ContainsKey("UpdatedBy") ? deletedItems["UpdatedBy"].ToString() : string.Empty;
                                // Empty when the column is missing, so an INSERT has no old driver
                                // and a DELETE has no new one.
                                string oldDriver = deletedItems.ContainsKey("DriverID") ? deletedItems["DriverID"].ToString() : string.Empty;
                                string newDriver = insertedItems.ContainsKey("DriverID") ? insertedItems["DriverID"].ToString() : string.Empty;

                                OrderDriver driver;
                                switch (TableName)
                                {
                                    // All seven procedures are queued before any notification
                                    // check, so the early breaks below leave them in place to run
                                    // after the switch.
                                    case "tblOrder":
                                        sps.Add("spOrder_AutoAssignRoutes");
                                        sps.Add("spUpdateOrderParent");
                                        sps.Add("spOrder_AddCustomerCaller");
                                        sps.Add("spUpdateActiveOrders_Zones");
                                        sps.Add("spUpdateActiveOrders_tblOrder");
                                        sps.Add("spUpdateCustOrdered");
                                        sps.Add("spUpdateOrderRouteStop_tblOrder");
                                        // isActiveOrder runs only after the trigger type matches;
                                        // an INSERT on this table queues procedures and sends no
                                        // notification.
                                        if (TriggerType == "UPDATE" && isActiveOrder(TablePKID))
                                        {
                                            if (!tblOrderUpdateRequiresNotification(deletedItems, insertedItems))
                                            {
                                                // This break leaves the switch, not the row loop, so
                                                // the queued procedures still run.
                                                break;
                                            }
                                            // Only the driver with the latest createdWhen is
                                            // notified; rows with a null CreatedWhen count as
                                            // created now and so usually sort first.
                                            driver = GetDriversForOrder(TablePKID).OrderByDescending(x => x.createdWhen).FirstOrDefault();
                                            if (driver == null)
                                            {
                                                break;
                                            }
                                            // checkUpdateBy is true, so the driver who made the
                                            // change is not told about it.
                                            GeneratePushNotification(PushNotificationsMessage.ACTION.UPDATED, TablePKID, updatedBy,
                                                PushNotificationsMessage.TYPE.WORKORDER, driver.driverId.ToString(), true, updateTime);
                                        }
                                        else if (TriggerType == "DELETE" && isActiveOrder(TablePKID))
                                        {
                                            OrderDriver orderDriver = GetDriversForOrder(TablePKID).OrderByDescending(x => x.createdWhen).FirstOrDefault();
                                            if (orderDriver == null)
                                            {
                                                break;
                                            }
                                            GeneratePushNotification(PushNotificationsMessage.ACTION.DELETED, TablePKID, updatedBy,
                                                PushNotificationsMessage.TYPE.WORKORDER, orderDriver.driverId.ToString(), true, updateTime);
                                        }
                                        break;
                                    // Status changes notify the newest driver, and only for an
                                    // UPDATE on an active order whose status columns changed.
                                    case "tblOrderStatus":
                                        sps.Add("spUpdateRouteStopFromOnDemandOrder");
                                        sps.Add("spUpdateDriverStatus_tblOrderStatus");
                                        sps.Add("spSetChildFleet_tblOrderStatus");
                                        sps.Add("spRemoveRejectedDriver_tblOrderStatus");

                                        // The conditions short-circuit left to right, so the
                                        // active-order query and the status comparison run only
                                        // for updates.
                                        if (TriggerType != "UPDATE" || !isActiveOrder(TablePKID) || !tblOrderStatusUpdateRequiresNotification(deletedItems, insertedItems))
                                        {
                                            break;
                                        }
                                        driver = GetDriversForOrder(TablePKID).OrderByDescending(x => x.createdWhen).FirstOrDefault();
                                        if (driver == null)
                                        {
                                            break;
                                        }
                                        GeneratePushNotification(PushNotificationsMessage.ACTION.UPDATED, TablePKID, updatedBy,
                                            PushNotificationsMessage.TYPE.WORKORDER, driver.driverId.ToString(), true, updateTime);

                                        break;
                                    // TablePKID serves as both the notification id and the
                                    // recipient; no procedures are queued for this table.
                                    case "tblActiveDrivers": //check in and check out
                                        if (TriggerType == "DELETE")
                                        {
                                            GeneratePushNotification(PushNotificationsMessage.ACTION.CHECK_OUT, TablePKID, updatedBy, PushNotificationsMessage.TYPE.DRIVER, TablePKID, true, updateTime);
                                        }
                                        if (TriggerType == "INSERT")
                                        {
                                            GeneratePushNotification(PushNotificationsMessage.ACTION.CHECK_IN, TablePKID, updatedBy, PushNotificationsMessage.TYPE.DRIVER, TablePKID, true, updateTime);
                                        }
                                        break;

                                    // Assignment changes: the old driver gets DELETED and the new
                                    // driver gets CREATED. checkUpdateBy is false here, so the
                                    // driver is notified even when updatedBy names them.
                                    case "tblOrderDrivers":
                                        if (TriggerType == "UPDATE")
                                        {
                                            // Also true when both sides are empty, in which case
                                            // nothing is sent.
                                            if (oldDriver == newDriver)
                                            {
                                                break;
                                            }
                                            if (!string.IsNullOrWhiteSpace(oldDriver))
                                            {
                                                GeneratePushNotification(PushNotificationsMessage.ACTION.DELETED, TablePKID, updatedBy,
                                                    PushNotificationsMessage.TYPE.WORKORDER, oldDriver, false, updateTime);
                                            }
                                            if (!string.IsNullOrWhiteSpace(newDriver))
                                            {
                                                GeneratePushNotification(PushNotificationsMessage.ACTION.CREATED, TablePKID, updatedBy,
                                                    PushNotificationsMessage.TYPE.WORKORDER, newDriver, false, updateTime);
                                            }
                                        }
                                        else if (TriggerType == "INSERT" && !string.IsNullOrWhiteSpace(newDriver))
                                        {
                                            GeneratePushNotification(PushNotificationsMessage.ACTION.CREATED, TablePKID, updatedBy,
                                                    PushNotificationsMessage.TYPE.WORKORDER, newDriver, false, updateTime);
                                        }
                                        else if (TriggerType == "DELETE" && !string.IsNullOrWhiteSpace(oldDriver))
                                        {
                                            GeneratePushNotification(PushNotificationsMessage.ACTION.DELETED, TablePKID, updatedBy,
                                                                PushNotificationsMessage.TYPE.WORKORDER, oldDriver, false, updateTime);
                                        }
                                        break;
                                    // A driver change wins over field changes, and a content
                                    // change wins over a sequence-only change, because the
                                    // branches are exclusive; a stop whose address and sequence
                                    // both changed sends only the WORKORDER update.
                                    case "tblOrderRouteStops": //route is edited or deleted or modified
                                        if (TriggerType == "UPDATE")
                                        {
                                            if (oldDriver != newDriver)
                                            {
                                                if (!string.IsNullOrEmpty(oldDriver))
                                                {
                                                    GeneratePushNotification(PushNotificationsMessage.ACTION.DELETED, TablePKID, updatedBy,
                                                        PushNotificationsMessage.TYPE.WORKORDER, oldDriver, true, updateTime);
                                                }
                                                if (!string.IsNullOrEmpty(newDriver))
                                                {
                                                    GeneratePushNotification(PushNotificationsMessage.ACTION.CREATED, TablePKID, updatedBy,
                                                            PushNotificationsMessage.TYPE.WORKORDER, newDriver, true, updateTime);
                                                }
                                            }
                                            else if (tblOrderRouteStopsUpdateRequiresNotification(deletedItems, insertedItems) && !string.IsNullOrEmpty(newDriver))
                                            {
                                                GeneratePushNotification(PushNotificationsMessage.ACTION.UPDATED, TablePKID, updatedBy,
                                                            PushNotificationsMessage.TYPE.WORKORDER, newDriver, true, updateTime);
                                            }
                                            else if (tblOrderRouteStopsSequenceFieldUpdateRequiresNotification(deletedItems, insertedItems) && !string.IsNullOrEmpty(newDriver))
                                            {
                                                GeneratePushNotification(PushNotificationsMessage.ACTION.UPDATED, TablePKID, updatedBy,
                                                        PushNotificationsMessage.TYPE.STOPSEQUENCE, newDriver, true, updateTime);
                                            }
                                        }
                                        else if (TriggerType == "INSERT" && !string.IsNullOrEmpty(newDriver))
                                        {
                                            GeneratePushNotification(PushNotificationsMessage.ACTION.CREATED, TablePKID, updatedBy,
                                                   PushNotificationsMessage.TYPE.WORKORDER, newDriver, true, updateTime);
                                        }
                                        else if (TriggerType == "DELETE" && !string.IsNullOrEmpty(oldDriver))
                                        {
                                            GeneratePushNotification(PushNotificationsMessage.ACTION.DELETED, TablePKID, updatedBy,
                                                           PushNotificationsMessage.TYPE.WORKORDER, oldDriver, false, updateTime);
                                        }
                                        break;
                                    // AuthenticationData must exist on both sides; a missing key
                                    // throws and lands in the query handler below.
                                    case "tblWS_AuthenticatedUsers":
                                        if (TriggerType == "UPDATE" && deletedItems != null && insertedItems != null && deletedItems.ContainsKey("UserID"))
                                        {
                                            DriverAuthentication oldToken = JsonConvert.DeserializeObject<DriverAuthentication>(deletedItems["AuthenticationData"].ToString());
                                            DriverAuthentication newToken = JsonConvert.DeserializeObject<DriverAuthentication>(insertedItems["AuthenticationData"].ToString());
                                            // Fires when a non-empty push token is replaced or
                                            // cleared, and sends the logout to the old token so
                                            // the device that held it is told directly.
                                            if (!string.IsNullOrWhiteSpace(oldToken.PushToken) && oldToken.PushToken != newToken.PushToken)
                                            {
                                                GeneratePushNotification(PushNotificationsMessage.ACTION.LOGOUT, TablePKID, updatedBy,
                                                                PushNotificationsMessage.TYPE.DRIVER, deletedItems["UserID"], false, updateTime, oldToken);
                                            }
                                        }
                                        break;
                                    case "tblXTOutBox":
                                        // The phone number becomes the recipient, and TablePKID
                                        // becomes the id.
                                        if (TriggerType == "INSERT" && insertedItems != null && insertedItems.ContainsKey("PhoneNumber"))
                                        {

                                            GeneratePushNotification(PushNotificationsMessage.ACTION.CREATED, TablePKID, updatedBy,
                                                PushNotificationsMessage.TYPE.MESSAGE, insertedItems["PhoneNumber"].ToString(), true, updateTime);
                                        }
                                        break;
                                    // Both sides must carry Status, so only updates qualify; the
                                    // values are compared as text, so a change from "0" to "1" or
                                    // "2" qualifies, and "0" to "0" or "1" to "0" does not.
                                    case "tblWorker":
                                        if (insertedItems.ContainsKey("Status") && deletedItems.ContainsKey("Status")
                                            && insertedItems["Status"] != "0" && deletedItems["Status"] == "0")
                                        {
                                            List<Parameter> parameterList = new List<Parameter>
                                            {
                                                new Parameter("WorkerID", SqlDbType.Int, deletedItems["WorkerID"])
                                            };
                                            // Reads each authentication record for the worker
                                            // before deleting them below, because the deactivation
                                            // notice needs the stored token.
                                            using (DataTable reader = syradex.FetchSP("spXS_GetWSAuthenticationRecordByUserID", parameterList).Tables[0])
                                            {
                                                foreach (DataRow row in reader.Rows)
                                                {
                                                    // Each record's own UserID is the recipient, and its
                                                    // token goes along as the direct recipient.
                                                    DriverAuthentication toDeactivate = JsonConvert.DeserializeObject<DriverAuthentication>(row["AuthenticationData"].ToString());
                                                    GeneratePushNotification(PushNotificationsMessage.ACTION.DEACTIVATED, TablePKID, updatedBy,
                                                PushNotificationsMessage.TYPE.DRIVER, row["UserID"].ToString(), false, updateTime, toDeactivate);
                                                }
                                            }
                                            // Runs only after every deactivation notice has been
                                            // queued, reusing the same WorkerID parameter list.
                                            syradex.FetchSP("spDeleteDriverAuthenticationToken", parameterList);
                                        }
                                        break;
                                }
                                // Procedures run in the order they were queued; a failure is
                                // logged with its name and the next one still runs.
                                foreach (string spName in sps)
                                {
                                    try
                                    {
                                        // The result is not read; the using block only disposes
                                        // it.
                                        using (syradex.FetchSP(spName, parameters))
                                        {
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        myLog(string.Format("Failed to run query, error: {0}", spName + ": " + ex.Message));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Logged and swallowed so the queue entry below is still removed
                                // even when a branch or procedure failed.
                                myLog(string.Format("Failed to run query, error: {0}", ex.Message));
                            }

                            // A fresh list, because the shared parameter list above belongs to the
                            // procedures.
                            parameters = new List<Parameter>();
                            parameters.Add(new Parameter("@PKID", SqlDbType.Int, PKID));

                            // Reached only when every required column was read and both XML images
                            // parsed; earlier failures skip this delete.
                            using (syradex.FetchSP("spDeletePostProcessQueue", parameters))
                            { }
                            myLog(string.Format("Successfully Processed PKID: {0}", PKID));
                        }
                        catch (Exception ex)
                        {
                            myLog(string.Format("Failed to spDeletePostProcessQueue, error: {0}", ex.Message));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures of the queue fetch itself; Exit is still logged afterward.
                Log.Error(ex);

            }
            myLog(string.Format("Exit"));
        }

        /// <summary>
        ///  Changes requiring notifications:
        ///  1. confirmed or accepted, ie. confirmed <-- null or confirmed <-->accepted
        ///  2. at origin or import, ie. at origin <-- null or at origin <--> import
        ///  3. picked up or export, ie. picked up <-- null or picked up <--> export
        ///  4. at destination, ie. at destination <-- null
        ///  5. delivered or complete, ie. delivered <-- null or delivered <--> complete
        /// </summary>
        private static bool tblOrderStatusUpdateRequiresNotification(Dictionary<string, string> deletedItems, Dictionary<string, string> insertedItems)
        {
            // Returns true for any added, removed or differing value among these five columns,
            // whatever the old and new values are.
            List<string> colNames = new List<string>() { "Confirmed", "AtOrigin", "PickedUp", "AtDestination", "Delivered" };
            return checkForNullToNonNull(colNames, deletedItems, insertedItems)
                || checkForNonNullToNull(colNames, deletedItems, insertedItems)
                || checkForEquality(colNames, deletedItems, insertedItems);
        }

        /// <summary>
        ///  Changes requiring notifications:
        ///  1. Origin name
        ///  2. Origin address
        ///  3. Origin address 2
        ///  4. Origin city
        ///  5. Origin state
        ///  6. Origin zip
        ///  7. Origin comments
        ///  8. Destination name name
        ///  9. Destination address
        ///  10. Destination address 2
        ///  11. Destination city
        ///  12. Destination state
        ///  13. Destination zip
        ///  14. Destination comments
        ///  15. Ready time from
        ///  16. Ready time to
        ///  17. Due time from
        ///  18. Due time to
        ///  19. Order type
        /// </summary>
        private static bool tblOrderUpdateRequiresNotification(Dictionary<string, string> deletedItems, Dictionary<string, string> insertedItems)
        {
            // Any appearance, disappearance or change in one of these nineteen columns returns
            // true.
            List<string> colNames = new List<string>() { "OriginName", "OriginAddress", "OriginAddress2", "OriginCity", "OriginState", "OriginZip", "OriginComments",
                                                            "DestName", "DestAddress", "DestAddress2", "DestCity", "DestState", "DestZip", "DestComments",
                                                            "ReadyTimeFrom", "ReadyTimeTo", "DueTimeFrom", "DueTimeTo",
                                                            "OrderType"};
            return checkForNullToNonNull(colNames, deletedItems, insertedItems)
                || checkForNonNullToNull(colNames, deletedItems, insertedItems)
                || checkForEquality(colNames, deletedItems, insertedItems);
        }

        /// <summary>
        ///  Changes requiring notifications:
        ///  1. Name
        ///  2. Address
        ///  3. Address 2
        ///  4. City
        ///  5. State
        ///  6. Zip
        ///  7. Arrival time
        ///  8. Completed time
        ///  9. CurrentLongRemarks
        ///  10. CurrentShortRemarks
        ///  11. StopTypeMin
        ///  12. StopTypeMax
        ///  13. StopType
        ///  14. IsActive
        /// </summary>
        private static bool tblOrderRouteStopsUpdateRequiresNotification(Dictionary<string, string> deletedItems, Dictionary<string, string> insertedItems)
        {
            // The same three checks over fourteen stop columns.
            List<string> colNames = new List<string>() { "IsActive", "Name", "Address", "Address2", "City", "State", "Zip", "ArrivalTime", "CompletedTime", "CurrentLongRemarks", 
                "CurrentShortRemarks", "StopTypeMin", "StopTypeMax", "StopType" };
            return checkForNullToNonNull(colNames, deletedItems, insertedItems)
                || checkForNonNullToNull(colNames, deletedItems, insertedItems)
                || checkForEquality(colNames, deletedItems, insertedItems);
        }

        /// <summary>
        ///  Changes requiring notifications:
        ///  1. Sequence
        /// </summary>
        private static bool tblOrderRouteStopsSequenceFieldUpdateRequiresNotification(Dictionary<string, string> deletedItems, Dictionary<string, string> insertedItems)
        {
            // Runs only when the stop-fields check above found nothing, so a true result here
            // means the sequence alone changed.
            List<string> colNames = new List<string>() { "Sequence"};
            return checkForNullToNonNull(colNames, deletedItems, insertedItems)
                || checkForNonNullToNull(colNames, deletedItems, insertedItems)
                || checkForEquality(colNames, deletedItems, insertedItems);
        }

        /// <summary>
        /// True when a column is present on both sides with different text, using ordinal string
        /// comparison. For example, Sequence "3" before and "4" after gives true; "3" and "3" give
        /// false; a column missing from either side is ignored here.
        /// </summary>
        private static bool checkForEquality(List<string> colNames, Dictionary<string, string> deletedItems, Dictionary<string, string> insertedItems)
        {
            bool anyChanges = false;
            foreach (string col in colNames)
            {
                // Once true, the short-circuit keeps it true for the rest of the columns.
                anyChanges = anyChanges || ((insertedItems.ContainsKey(col) && deletedItems.ContainsKey(col)) && insertedItems[col] != deletedItems[col]);
            }
            return anyChanges;
        }

        /// <summary>
        /// True when a column is in the before image but missing from the after image.
        /// </summary>
        private static bool checkForNonNullToNull(List<string> colNames, Dictionary<string, string> deletedItems, Dictionary<string, string> insertedItems)
        {
            bool anyChanges = false;
            foreach (string col in colNames)
            {
                anyChanges = anyChanges || ((!insertedItems.ContainsKey(col) && deletedItems.ContainsKey(col)));
            }
            return anyChanges;
        }

        /// <summary>
        /// True when a column is missing from the before image but present in the after image; with
        /// an empty before image, as on an INSERT, any listed column present after makes this true.
        /// </summary>
        private static bool checkForNullToNonNull(List<string> colNames, Dictionary<string, string> deletedItems, Dictionary<string, string> insertedItems)
        {
            bool anyChanges = false;
            foreach (string col in colNames)
            {
                anyChanges = anyChanges || ((insertedItems.ContainsKey(col) && !deletedItems.ContainsKey(col)));
            }
            return anyChanges;
        }

        /// <summary>
        /// Returns every driver row with a non-null DriverID, in the order the procedure returns
        /// them; callers do their own sorting.
        /// </summary>
        private IList<OrderDriver> GetDriversForOrder(string orderID)
        {
            IList<OrderDriver> driverIds = new List<OrderDriver>();
            List<Parameter> parameters = new List<Parameter>();
            parameters.Add(new Parameter("@ORDERID", SqlDbType.Decimal, orderID));

            using (DataTable drivers = syradex.FetchSP(SP_GET_ORDER_DRIVERS, parameters).Tables[0])
            {
                foreach (DataRow driver in drivers.Rows)
                {
                    if (!(driver["DriverID"] is DBNull))
                    {
                        // The unboxing cast expects DriverID to be stored as an int; a null
                        // CreatedWhen falls back to the current local time.
                        driverIds.Add(new OrderDriver() { 
                            driverId = (int)driver["DriverID"],
                            createdWhen = driver["CreatedWhen"] is DBNull ? DateTime.Now : (DateTime)driver["CreatedWhen"]
                        });
                    }
                }
            }
            return driverIds;
        }

        /// <summary>
        /// Check if the order is currently active so we can generate a notification
        /// </summary>
        private bool isActiveOrder(string orderId)
        {
            bool retVal = false;
            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(SqlParameterHelper.createSqlParameter("@PKID", System.Data.SqlDbType.Decimal, orderId));
            using (DataTable table = syradex.FetchNonSP(SQL_IS_ACTIVE_ORDER, param).Tables[0])
            {
                retVal = (bool)table.Rows[0][0];
            }
            return retVal;
        }

        /// <summary>
        /// Filters a notification, then writes it as JSON to the push queue procedure;
        /// directRecipient is passed only by the logout and deactivation paths.
        /// </summary>
        private void GeneratePushNotification(PushNotificationsMessage.ACTION entityAction, string id, string updatedBy, PushNotificationsMessage.TYPE entityType, string recipientID, bool checkUpdateBy, DateTime updateTime, DriverAuthentication directRecipient = null)
        {
            try
            {
                _log.Debug(string.Format("GeneratePushNotification, tablePKID: {0}", id));
                // DateTime.MinValue turns the age check off.
                if (updateTime != DateTime.MinValue)
                {
                    // Minutes between now and the change. For example, a change at 10:00 checked
                    // at 10:06 gives 6, which is over 5, so nothing is queued; checked at 10:04 it
                    // gives 4 and goes ahead.
                    double timeSpan = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified).Subtract(updateTime).TotalMinutes;
                    if (timeSpan > 5)
                    {
                        _log.Debug(string.Format("GeneratePushNotification, push notification queue entry NOT added for tablePKID: {0} because it was too old.", id));
                        return;
                    }
                }

                // Skipped when the recipient does not parse as an Int32, such as a phone number
                // with dashes or one too large for int, so those recipients are never filtered by
                // sender.
                if (checkUpdateBy)
                {
                    int driverId = 0;
                    if (Int32.TryParse(recipientID, out driverId))
                    {
                        // Matches either the formatted driver label for that id or the bare id,
                        // ignoring case.
                        if (updatedBy.Equals(StringFormatUtility.getDriverUpdatedCreatedByString(driverId), StringComparison.OrdinalIgnoreCase) || updatedBy.Equals(recipientID, StringComparison.OrdinalIgnoreCase))
                        {
                            _log.Debug(string.Format("GeneratePushNotification, push notification queue entry NOT added for tablePKID: {0} driver made the request and would get notified", id));
                            return;
                        }
                    }
                }

                // The message template for the type and action is filled with the id as its first
                // argument.
                string json = JsonConvert.SerializeObject(new PushNotificationsMessage()
                {
                    message = String.Format(PushNotificationsMessage.getMessageByTypeAndAction(entityType, entityAction), id),
                    entityType = entityType,
                    entityAction = entityAction,
                    id = id
                });

                string sp = "spInsertQueuePushNotifications";
                List<Parameter> parameters = new List<Parameter>();
                // Whatever id the caller passed goes into this parameter, including driver ids and
                // outbox keys.
                parameters.Add(new Parameter("@OrderRouteStopsPKID", SqlDbType.Decimal, id));
                // The 100 and 50 length limits are passed unchanged to the queue procedure.
                parameters.Add(new Parameter("@ActionType", SqlDbType.Int, (int)ActionTypes.PushNotifications));
                parameters.Add(new Parameter("@ContentType", SqlDbType.VarChar, entityType.ToString(), 100));
                parameters.Add(new Parameter("@Data", SqlDbType.Text, json));
                // Set to the current local time at enqueue.
                parameters.Add(new Parameter("@BeginProcessingTime", SqlDbType.DateTime, DateTime.Now));
                parameters.Add(new Parameter("@RemoteUsername", SqlDbType.VarChar, recipientID, 50));
                // The token object is serialized into the URL parameter, capped at 1000
                // characters.
                if (directRecipient != null)
                {
                    parameters.Add(new Parameter("@URL", SqlDbType.VarChar, JsonConvert.SerializeObject(directRecipient), 1000));
                }
                syradex.FetchSP(sp, parameters);
                _log.Debug(string.Format("GeneratePushNotification, push notification queue entry added for tablePKID: {0}", id));
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so one failed notification does not abort the
                // caller's branch or the queued procedures.
                _log.Error(ex);
            }
        }
    }
}
