/*
 * Drains pending status-alert queue entries and turns each into outbound emails, with an optional
 * attachment, plus audit-trail rows. Process fetches the queue and, for each row, stamps the first
 * attempt time, deserialises the alert, calls ExecuteAlerts and then records the entry as complete
 * or failed. ExecuteAlerts loads the alert's route stop, internet user or order, drops alerts
 * whose status is not yet reached, and sends one message per returned format. ParseOutbound fills
 * the [field] placeholders in each format, pulling in the helper lookups for notes, charges and
 * signatures. All methods share one data-access instance created in the constructor. Helper
 * methods log and rethrow, so a failure anywhere in one alert surfaces in Process and is recorded
 * against that row only.
 */
using System;
using System.Text;
using System.Data;
using System.Collections.Generic;
using LordeVan.Utilities.Alerts;
using log4net;

namespace LordeVan.XStream.Library.Internal
{
    public class StatusAlertProcessor
    {
        /// <summary>
        /// Created once in the constructor and used for every stored-procedure and SQL call in the
        /// class, including queue updates, entity lookups, mail-outbox inserts and audit writes.
        /// </summary>
        private CxtbllAccess syradex;
        private static readonly ILog _log = LogManager.
            GetLogger(typeof(StatusAlertProcessor));

        private static ILog Log
        {
            get { return StatusAlertProcessor._log; }
        }

        public StatusAlertProcessor()
        {
            this.syradex = new CxtbllAccess();
        }

        /// <summary>
        /// Fetches queue entries of the status-alert action type and handles each row on its own. A
        /// failure inside a row is caught, logged with its QueueID and passed on as the result
        /// text, so that entry is stored as a failed attempt instead of being marked complete.
        /// Errors outside the row loop, such as the fetch itself failing, are only logged.
        /// </summary>
        public void Process() {
            try {
                String strSQL = "spGetPendingQueueEntries";
                List<Parameter> sqlParams = new List<Parameter>();
                sqlParams.Add(new Parameter("@ActionTypes", SqlDbType.Int, ActionTypes.XStreamStatusAlert));
                sqlParams.Add(new Parameter("@LimitByBeginProcessingTime", SqlDbType.Bit, 1));
                using (DataTable table = syradex.FetchSP(strSQL,sqlParams).Tables[0]) {
                    foreach (DataRow row in table.Rows) {
                        // This stays null on success. CompleteQueueEntryProcessing treats null or
                        // empty as success, so only the catch below changes it.
                        string strResult = null;
                        // Constructed before the try so that the finally always has an object to
                        // dispose. If FromJSON throws, this instance is disposed. Otherwise the
                        // instance returned by FromJSON is disposed.
                        StatusAlert statusAlert = new StatusAlert();
                        try {
                            try {
                                // The first-attempt stamp is written before parsing, so rows whose
                                // Data cannot be parsed still get an OriginalAttemptTime. The
                                // method swallows its own errors.
                                this.MarkOriginalAttempt(row);
                                statusAlert = statusAlert.FromJSON(row["Data"].ToString());
                                this.ExecuteAlerts(statusAlert);
                            } catch (Exception exProcessEntry) {
                                strResult = "Error processing queue row: " + row["QueueID"].ToString();
                                Log.Error(strResult, exProcessEntry);
                            }
                        } finally {
                            statusAlert.Dispose();
                        }
                        // This runs after the try/finally, so a row is completed or recorded as
                        // failed whether or not the alert threw.
                        CompleteQueueEntryProcessing(row, strResult);
                    }
                }

            } catch (Exception exMain) {
                Log.Error("High Level Error in Status Alert Process", exMain);
            }
        }

        /// <summary>
        /// Only when the row has no OriginalAttemptTime yet, this writes the current time to both
        /// LastAttempted and OriginalAttemptTime. Later retries therefore keep the first value.
        /// Errors are logged and swallowed so that processing continues.
        /// </summary>
        private void MarkOriginalAttempt(DataRow row) {
            try {
                if(row.IsNull("OriginalAttemptTime")) {
                    string strSQL = "spUpdateQueueEntry";
                    List<Parameter> sqlParams = new List<Parameter>();
                    sqlParams.Add(new Parameter("@QueueId", SqlDbType.Int, row["QueueID"]));
                    sqlParams.Add(new Parameter("@LastAttempted", SqlDbType.DateTime, GeneralUtility.SyradexNow()));
                    sqlParams.Add(new Parameter("@OriginalAttemptTime", SqlDbType.DateTime, GeneralUtility.SyradexNow()));
                    this.syradex.FetchSP(strSQL, sqlParams);
                }
            } catch(Exception exMain) {
                Log.Error(exMain);
            }
        }

        /// <summary>
        /// When the result is null or empty, the entry is marked complete with Success=1. Otherwise
        /// the method writes LastAttempted, the error text and an attempt count one higher than the
        /// fetched row's value. Errors are logged and swallowed.
        /// </summary>
        private void CompleteQueueEntryProcessing(DataRow row, string strResult) {
            try {
                if (String.IsNullOrEmpty(strResult)) {
                    string strSQL = "spMarkQueueEntryComplete";
                    List<Parameter> sqlParams = new List<Parameter>();
                    sqlParams.Add(new Parameter("@QueueId", SqlDbType.Int, row["QueueID"]));
                    sqlParams.Add(new Parameter("@Success", SqlDbType.Bit, 1));
                    this.syradex.FetchSP(strSQL, sqlParams);
                } else {
                    // A null NumAttempts counts as 0, so the first failure stores 1 and a row
                    // already at 2 stores 3. A non-integer value makes int.Parse throw, and the
                    // catch below then only logs it, leaving the entry unchanged.
                    int intNumAttempts = int.Parse(row.IsNull("NumAttempts") ? "0" : row["NumAttempts"].ToString());

                    string strSQL = "spUpdateQueueEntry";
                    List<Parameter> sqlParams = new List<Parameter>();
                    sqlParams.Add(new Parameter("@QueueId", SqlDbType.Int, row["QueueID"]));
                    sqlParams.Add(new Parameter("@LastAttempted", SqlDbType.DateTime, GeneralUtility.SyradexNow()));
                    sqlParams.Add(new Parameter("@NumAttempts", SqlDbType.Int, intNumAttempts + 1));                    
                    sqlParams.Add(new Parameter("@LastResult", SqlDbType.VarChar, strResult));
                    this.syradex.FetchSP(strSQL, sqlParams);
                }
            } catch(Exception exMain) {
                Log.Error(exMain);
            }
        }

        /// <summary>
        /// Loads the entity row for the alert, returns early when the alert's condition is not met,
        /// and otherwise queues one email for each message-format row. Exceptions are logged and
        /// rethrown so that Process records the queue row as failed.
        /// </summary>
        public void ExecuteAlerts(StatusAlert statusAlert) {
            try {
                // If entityType matches none of the three branches, strSQL stays empty and no
                // parameters are added before the fetch below.
                string strSQL = "";
                List<Parameter> sqlParams = new List<Parameter>();
                if(statusAlert.entityType == StatusAlert.EntityTypes.RouteStop) {
                    strSQL = "spGetPostedRouteStop";
                    sqlParams.Add(new Parameter("@PKID", SqlDbType.Decimal, statusAlert.entityId));
                } else if(statusAlert.entityType == StatusAlert.EntityTypes.InetUser) {
                    strSQL = "spGetInetUser"; 
                    sqlParams.Add(new Parameter("@UserID", SqlDbType.VarChar, statusAlert.entityId));
                    sqlParams.Add(new Parameter("@Password", SqlDbType.VarChar, ""));
                } else if(statusAlert.entityType == StatusAlert.EntityTypes.Order) {
                    strSQL = "spGetPOD";
                    sqlParams.Add(new Parameter("@OrderID", SqlDbType.Decimal, statusAlert.entityId));
                }
                // Only the first row is used. An empty result makes Rows[0] throw, which fails the
                // whole alert.
                using(DataTable table = syradex.FetchSP(strSQL, sqlParams).Tables[0]) {
                    DataRow dataRow = table.Rows[0];

                    // Missing-POD check for entities other than route stops. For a POD alert where
                    // PodRequired is true, Pod is empty and Delivered is set, a notice goes to the
                    // dispatch address and the method returns without sending the customer
                    // messages. The (bool) cast needs PodRequired to hold a non-null boolean.
                    if(statusAlert.entityType != StatusAlert.EntityTypes.RouteStop) {
                        if(StatusAlert.ActionTypes.POD.Equals(statusAlert.actionType) &&
                           (bool)dataRow["PodRequired"] && dataRow["Pod"].ToString().Length == 0 &&
                           !dataRow.IsNull("Delivered")) {
                            // The dispatch address is taken from the first row of tblProfile.
                            using(DataTable tableProfile = syradex.FetchNonSP("SELECT DispatchEmail FROM tblProfile WITH (NOLOCK)").Tables[0]) {
                                string strToEmailAddress = tableProfile.Rows[0]["DispatchEmail"].ToString();
                                String strMsgSubject = "Missing POD " + statusAlert.entityId;
                                // The delivery time is shown as the abbreviated day name, the
                                // ISO-style date and the 12-hour time with an AM/PM designator.
                                String strMsgBody = "Order " + statusAlert.entityId + " was delivered " + ((DateTime)dataRow["Delivered"]).ToString ("ddd yyyy-MM-dd h:mm tt") + 
                                                    " but the required POD was not collected.";

                                // The notice has no CC, return address, sender name or attachment.
                                this.QueueOutboundEmail("0.00", strToEmailAddress, strMsgSubject, strMsgBody, "", "", "", null, null);
                            }
                            return;
                        }
                    }
                    // These are the status-reached guards. A Departed route-stop alert is dropped
                    // when CompletedTime is empty, and an Arrive_at_Destination alert when
                    // ArrivalTime is empty. For other entities, a POD alert is dropped when
                    // Delivered is empty. DBNull converts to an empty string, so null and blank
                    // both count as not reached. Returning here sends nothing, and Process still
                    // treats the alert as a success.
                    if(statusAlert.entityType == StatusAlert.EntityTypes.RouteStop) {
                        if(StatusAlert.ActionTypes.Departed.Equals(statusAlert.actionType)
                           && String.IsNullOrEmpty(dataRow["CompletedTime"].ToString()))
                            return;
                        if(StatusAlert.ActionTypes.Arrive_at_Destination.Equals(statusAlert.actionType)
                           && String.IsNullOrEmpty(dataRow["ArrivalTime"].ToString()))
                            return;
                    } else if(StatusAlert.ActionTypes.POD.Equals(statusAlert.actionType) &&
                              String.IsNullOrEmpty(dataRow["Delivered"].ToString())) {
                        return;
                    }
                    // The offset defaults to 0 minutes. Only route stops replace it, using the
                    // offset looked up from the row's zip and postdate, and ParseOutbound adds
                    // that number of minutes to every DateTime field it inserts.
                    TimeZoneInfo tzInfo = new TimeZoneInfo {timezoneoffset = 0, timezoneName = ""};

                    
                    //now get the outgoing message/email info
                    strSQL = string.Format("spGetMessageFormat");
                    sqlParams = new List<Parameter>();
                    // The integer value of the action type selects the message formats. Each
                    // returned row describes one outgoing message, so several rows send several
                    // emails.
                    sqlParams.Add(new Parameter("@EmailConfirmationType", SqlDbType.Int,(int)statusAlert.actionType));
                    if(statusAlert.entityType == StatusAlert.EntityTypes.Order) {
                        sqlParams.Add(new Parameter("@OrderID", SqlDbType.Decimal, statusAlert.entityId));
                    } else if(statusAlert.entityType == StatusAlert.EntityTypes.RouteStop) {
                        // The route-stop id is parsed as a double and cast to int, which truncates
                        // it: "1234.0" becomes 1234 and "12.9" becomes 12.
                        sqlParams.Add(new Parameter("@RouteStopPKID", SqlDbType.Int, (int)Double.Parse(statusAlert.entityId)));
                        tzInfo = GeneralUtility.GetTimeZoneOffsetByPostalCode((string)dataRow["zip"], (DateTime)dataRow["postdate"]);
                    } else if(statusAlert.entityType == StatusAlert.EntityTypes.InetUser) {
                        sqlParams.Add(new Parameter("@InetUserID", SqlDbType.VarChar, statusAlert.entityId, 50));
                    }
                    using(DataTable tableEmailType = syradex.FetchSP(strSQL, sqlParams).Tables[0]) {
                        foreach(DataRow rowEmailType in tableEmailType.Rows) {
                            // ExecuteSP defaults to false. A null value is skipped, and a
                            // non-boolean value whose cast throws is ignored, so both leave it
                            // false.
                            bool blnExecuteSP = false;
                            try {
                                if(!rowEmailType.IsNull("ExecuteSP"))
                                    blnExecuteSP = (bool)rowEmailType["ExecuteSP"];
                            } catch {
                                ;
                            }
                            string strDateFormat = rowEmailType["MessageDateFormat"].ToString ();
                            string strMsgBody = rowEmailType["MessageFormat"].ToString();
                            
                            // strSQL is reused here. It now holds this format's SQL text, which
                            // either feeds a report or is executed directly below.
                            strSQL = rowEmailType["ExecuteSQLText"].ToString();
                            string strReportPath = rowEmailType["ReportFormatID"].ToString();
                                    
                            // The recipient depends on the entity. InetUser alerts use the user's
                            // Email. Order alerts use the alert's own emailAddress when it is set
                            // or when the action is Custom (even if that address is empty), and
                            // otherwise use EmailPOD. Route stops use EmailPOD.
                            string strToEmailAddress;
                            //finalize the delivery point for the email - is it a POD or order confirmation?
                            if(statusAlert.entityType == StatusAlert.EntityTypes.InetUser)
                                strToEmailAddress = dataRow["Email"].ToString().Trim();
                            else if(statusAlert.entityType == StatusAlert.EntityTypes.Order) {
                                if(!String.IsNullOrEmpty(statusAlert.emailAddress) || statusAlert.actionType == StatusAlert.ActionTypes.Custom) {
                                    strToEmailAddress = statusAlert.emailAddress;
                                } else {
                                    strToEmailAddress = dataRow["EmailPOD"].ToString().Trim(); //default
                                }
                            }
                            else
                                strToEmailAddress = dataRow["EmailPOD"].ToString().Trim();

                            // Subject, body and sender name are each filled from the same row,
                            // date format and offset. Only the body's ParsedFormat is kept whole,
                            // so a [Signature] placeholder produces an attachment only when it
                            // appears in the body.
                            String strMsgSubject = this.ParseOutbound(statusAlert, rowEmailType["Subject"].ToString(), 0, strDateFormat, dataRow, tzInfo.timezoneoffset).Text;
                            ParsedFormat pf = this.ParseOutbound(statusAlert, strMsgBody, 0, strDateFormat, dataRow, tzInfo.timezoneoffset);                            
                            strMsgBody = pf.Text;
                            byte[] barrSignature = pf.Signature;
                            // A signature image from the body is attached as Signature.bmp unless
                            // a report replaces it below.
                            string strAttachmentName = barrSignature == null ? null : "Signature.bmp";
                            String strMsgFromName = this.ParseOutbound(statusAlert, rowEmailType["ReturnEmailName"].ToString(), 0, strDateFormat, dataRow, tzInfo.timezoneoffset).Text;
                            String strMsgFromAddress = rowEmailType["ReturnEmailAddress"].ToString();
                            String strCCAddress = rowEmailType["CCAddress"].ToString();

                            // With ExecuteSP set, the SQL text is filled in SQL mode, so inserted
                            // values have their single quotes doubled.
                            if(blnExecuteSP)
                                strSQL = this.ParseOutbound(statusAlert, strSQL, 0, strDateFormat, dataRow, tzInfo.timezoneoffset, true).Text;
                            // A report is produced only when both SQL text and a report path are
                            // present. The report replaces the attachment, and ExecuteSP is
                            // cleared so the SQL feeds the report instead of also running on its
                            // own. A recipient containing "FAX" (matched case-sensitively) gets a
                            // TIFF named after the entity id under the temp path. All other
                            // recipients get a PDF.
                            if(!String.IsNullOrEmpty(strSQL) && !String.IsNullOrEmpty(strReportPath)) {
                                ReportGenerator rg = new ReportGenerator();
                                if(strToEmailAddress.Contains("FAX")) {
                                    strAttachmentName = statusAlert.entityId + ".tif";
                                    barrSignature = rg.RunActiveReportTiff(strReportPath, new string[] { strSQL }, 
                                                    System.IO.Path.Combine(System.IO.Path.GetTempPath(),strAttachmentName));
                                } else {						
                                    barrSignature = rg.RunActiveReportPDF (strReportPath, new string[] { strSQL });
                                    strAttachmentName = statusAlert.entityId + ".pdf";
                                }
                                blnExecuteSP = false;
                            }

                            // The filled SQL runs directly only when ExecuteSP was set and no
                            // report used it.
                            if(blnExecuteSP) {
                                syradex.FetchNonSP(strSQL);
                            }

                            // QueueOutboundEmail inserts nothing when the address or body is
                            // empty. The audit entry below is written either way.
                            this.QueueOutboundEmail(statusAlert.entityId, strToEmailAddress, strMsgSubject, strMsgBody, strCCAddress, strMsgFromAddress, strMsgFromName, barrSignature, strAttachmentName);

                            // Audit rows are written for orders and route stops against tblOrder
                            // or tblOrderRouteStops. The new value is the subject plus the
                            // recipient, and the updater is the from address.
                            if(statusAlert.entityType != StatusAlert.EntityTypes.InetUser) {
                                this.InsertAuditTrail(statusAlert.entityId, statusAlert.entityType == StatusAlert.EntityTypes.RouteStop ? "tblOrderRouteStops" : "tblOrder", "n/a", "", strMsgSubject + " message sent to " + strToEmailAddress, strMsgFromAddress);
                            }
                        }
                    }
                }

  
            } catch(Exception exMain) {
                Log.Error(exMain);
                throw;
            }
        }


        /// <summary>
        /// Adds one row to the mail outbox through spInsertMailOutbox. Nothing is inserted when the
        /// recipient or body is null or empty. The attachment parameters are added only when bytes
        /// are present. Errors are logged and rethrown.
        /// </summary>
        private void QueueOutboundEmail(string orderID, string emailAddress, string subject, string body, string ccEmailAddress, string returnEmail, string returnName, byte[] attachment, string attachmentName)
        {
            try
            {
                if (!String.IsNullOrEmpty(emailAddress) && !String.IsNullOrEmpty(body))
                {
                    String strSQL = "";
                    List<Parameter> sqlParams = new List<Parameter>();
                    strSQL = "spInsertMailOutbox";
                    sqlParams.Add(new Parameter("@ReturnEmailAddress", SqlDbType.VarChar, returnEmail));
                    sqlParams.Add(new Parameter("@ReturnName", SqlDbType.VarChar, returnName));
                    sqlParams.Add(new Parameter("@ToEmail", SqlDbType.VarChar, emailAddress));
                    sqlParams.Add(new Parameter("@Subject", SqlDbType.VarChar, subject));
                    sqlParams.Add(new Parameter("@Body", SqlDbType.VarChar, body));
                    sqlParams.Add(new Parameter("@CCEmailAddress", SqlDbType.VarChar, ccEmailAddress));
                    if (attachment != null)
                    {
                        sqlParams.Add(new Parameter("@Attachment", SqlDbType.VarBinary, attachment, -1));
                        sqlParams.Add(new Parameter("@AttachmentFileName", SqlDbType.VarChar, attachmentName));
                    }
                    syradex.FetchSP(strSQL, sqlParams);                    
                }
            }
            catch (Exception exMain)
            {
                Log.Error(exMain);
                throw;
            }
        }

        /// <summary>
        /// Overload that fills a format in plain-text mode, so single quotes are left as they are.
        /// </summary>
        public ParsedFormat ParseOutbound(StatusAlert statusAlert, string msgFormat, int msgLength, string dateFormat, DataRow row, int timeZoneOffset = 0)
        {
            return this.ParseOutbound(statusAlert, msgFormat, msgLength, dateFormat, row, timeZoneOffset, false);
        }

        /// <summary>
        /// Replaces each [field] placeholder in msgFormat and returns the text along with any
        /// signature bytes. Values are looked up in this order: the alert's additionalData, the
        /// special names EventStatusCode, OrderNotes, ChargesDetail and Signature, then a column of
        /// row with the same name. Any other name becomes an empty string. A msgLength above 0
        /// truncates the final text.
        /// </summary>
        public ParsedFormat ParseOutbound(StatusAlert statusAlert, string msgFormat, int msgLength, string dateFormat, DataRow row, int timeZoneOffset = 0, bool isSQL = false)
        {
            try
            {
                // Converts the stored pattern to .NET form: AM/PM becomes tt, every m becomes M
                // (month), then every n becomes m (minute), and hh becomes HH. For example,
                // "mm/dd/yyyy hh:nn" becomes "MM/dd/yyyy HH:mm". The order matters, because
                // swapping the m and n steps would turn minutes into months.
                dateFormat = dateFormat.Replace("AM/PM", "tt").Replace('m', 'M').Replace('n', 'm').Replace("hh", "HH");
                byte[] barrSignature = null;
                if (!string.IsNullOrEmpty(msgFormat))
                {
                    List<string> arrFields = new List<string>();
                    int intStart = 0;
                    int intLength = 0;
                    bool blnFound = true;
                    while (blnFound)
                    {
                        // Collects each [...] span from left to right, resuming after the closing
                        // bracket. For "Hi [Name], [5City]" the list is [Name] and [5City]. A
                        // placeholder that appears twice is listed twice, but the first Replace
                        // already substitutes every occurrence.
                        intStart = msgFormat.IndexOf('[', intStart);
                        if (intStart >= 0)
                        {
                            intLength += intStart;
                            intLength = (msgFormat.IndexOf(']', intStart)
                                      - intStart) + 1;
                            arrFields.Add(msgFormat.Substring(intStart, intLength));
                            intStart += intLength;
                        }
                        else
                        {
                            blnFound = false;
                        }
                    }
                    foreach (string strField in arrFields)
                    {
                        string strFieldWithoutBrackets = strField.Substring(1, strField.Length - 2);
                        String strValue = null;
                        string strMaxLength = string.Empty;
                        int intMaxLength = 0;

                        //first, is there a maximum format length?
                        for (int x = 0; x < strFieldWithoutBrackets.Length; x++)
                        {
                            if (!char.IsDigit(strFieldWithoutBrackets[x])) break;
                            strMaxLength += strFieldWithoutBrackets[x].ToString();
                        }
                        // A leading run of digits is a maximum length, so "[25Address]" gives a
                        // limit of 25 and the field name Address.
                        if (strMaxLength.Length > 0)
                        {
                            intMaxLength = int.Parse(strMaxLength);
                            strFieldWithoutBrackets = strFieldWithoutBrackets.Substring(strMaxLength.Length);
                        }

                        //now, the actual targettd field
                        if(statusAlert.additionalData != null && statusAlert.additionalData.ContainsKey(strFieldWithoutBrackets)) {
                            strValue = statusAlert.additionalData[strFieldWithoutBrackets];
                        } else if(strFieldWithoutBrackets == "EventStatusCode") {
                            // EventStatusCode inserts the action type's enum name.
                            strValue = statusAlert.actionType.ToString();
                        } else if(strFieldWithoutBrackets == "OrderNotes") {
                            strValue = GetOrderNotes(statusAlert);
                        } else if(strFieldWithoutBrackets == "ChargesDetail") {
                            strValue = GetOrderPriceBreakdown(statusAlert);
                        } else if(strFieldWithoutBrackets == "Signature") {
                            // Signature inserts nothing into the text and returns the image bytes
                            // in the ParsedFormat instead.
                            barrSignature = GetOrderSignature(statusAlert);
                            strValue = "";
                        } else if (row.Table.Columns.Contains(strFieldWithoutBrackets))
                        {
                            // DateTime columns are shifted by timeZoneOffset minutes and formatted
                            // with the converted pattern, so an offset of -300 turns 15:00 into
                            // 10:00. A formatting failure leaves the value null, which becomes
                            // empty. Other columns use ToString, so DBNull inserts an empty
                            // string.
                            if (!row.IsNull(strFieldWithoutBrackets) && (row[strFieldWithoutBrackets].GetType() == typeof(DateTime)))
                            {
                                try
                                {
                                    if (!row.IsNull(strFieldWithoutBrackets))
                                    {
                                        DateTime dtTemp = (DateTime)row[strFieldWithoutBrackets];
                                        dtTemp = dtTemp.AddMinutes (timeZoneOffset);
                                        strValue = dtTemp.ToString(dateFormat);
                                    }
                                }
                                catch { }
                            }
                            else
                            {
                                strValue = row[strFieldWithoutBrackets].ToString();
                            }
                        }
                        strValue = strValue ?? "";
                        // In SQL mode each single quote is doubled, so O'Neil becomes O''Neil.
                        // This happens before the length limit, so the doubled quotes count toward
                        // it.
                        if (isSQL)
                            strValue = strValue.Replace("'", "''");
                        // With a limit of 5, "Springfield" becomes "Sprin". Shorter values, or a
                        // limit of 0, are inserted whole. Replace also hits the placeholder text
                        // if it appears inside a value substituted earlier.
                        if (intMaxLength > 0 && strValue.Length > intMaxLength)
                        {
                            msgFormat = msgFormat.Replace(strField, strValue.Substring(0, intMaxLength));
                        }
                        else
                        {
                            msgFormat = msgFormat.Replace(strField, strValue);
                        }
                    }
                }
                // Every caller in this class passes 0, which means there is no overall limit.
                if (msgLength > 0 && msgFormat.Length > msgLength)
                {
                    msgFormat = msgFormat.Substring(0, msgLength);
                }
                
                return new ParsedFormat { Text = msgFormat, Signature = barrSignature};
            }
            catch (Exception exMain)
            {
                Log.Error(exMain);
                throw;
            }
        }

        public byte[] GetOrderSignature(StatusAlert statusAlert) {
            try {
                byte[] barrSignature = null;
                int intType;
                if(statusAlert.entityType == StatusAlert.EntityTypes.RouteStop)
                    intType = Convert.ToInt32(true);
                else
                    intType = Convert.ToInt32(false);
                string strSQL = "spGetSignature";
                List<Parameter> sqlParams = new List<Parameter>();
                sqlParams.Add(new Parameter("@Type", SqlDbType.Int, intType));
                sqlParams.Add(new Parameter("@PKID", SqlDbType.Decimal, statusAlert.entityId));
                using (DataTable table = this.syradex.FetchSP(strSQL, sqlParams).Tables[0]) {
                    ImageHandler ih = new ImageHandler();
                    if (table.Rows.Count > 0) {
                        DataRow dataRow = table.Rows[0];
                        if(!dataRow.IsNull("Signature")) {
                            barrSignature = ih.SVGtoBMP1bpp(dataRow["Signature"].ToString());
                        }
                    }
                }
                return barrSignature;
            } catch(Exception exMain) {
                Log.Error(exMain);
                throw;
            }
        }

        /// <summary>
        /// Builds a plain-text block with a "Notes:" header and underline, followed by the Note of
        /// each row flagged IncludeInEmail, one per line. Rows whose flag is null or not boolean
        /// are skipped. With no qualifying rows only the header remains.
        /// </summary>
        public string GetOrderNotes(StatusAlert statusAlert) {
            try {
                StringBuilder sbNotes = new StringBuilder();
                sbNotes.AppendLine("Notes:");
                sbNotes.AppendLine("------");
                string strSQL = "spGetOrderNotes";
                List<Parameter> sqlParams = new List<Parameter>();
                sqlParams.Add(new Parameter("@OrderID", SqlDbType.Decimal, statusAlert.entityId));
                using(DataTable table = this.syradex.FetchSP(strSQL, sqlParams).Tables[0]) {
                    if(table.Rows.Count > 0) {
                        foreach(DataRow row in table.Rows) {
                            bool includeInEmail = false;
                            try {
                                if(!row.IsNull("IncludeInEmail"))
                                    includeInEmail = (bool)row["IncludeInEmail"];
                            } catch {
                                ;
                            }
                            if(includeInEmail) {
                                sbNotes.AppendLine(row["Note"].ToString());
                            }
                        }
                    }
                }
                return sbNotes.ToString();
            } catch(Exception exMain) {
                Log.Error(exMain);
                throw;
            }
        }

        /// <summary>
        /// Builds a two-column charge list from spListOrderItems. The first pass finds the longest
        /// Description over all rows. The second pass writes each row with a nonzero price, padding
        /// the description to that width and right-aligning the price in 10 characters. For "Base"
        /// and "Fuel surcharge" the width is 14, so "Base" gets 10 trailing spaces. Null or zero
        /// prices are left out but still count toward the width.
        /// </summary>
        public string GetOrderPriceBreakdown(StatusAlert statusAlert) {
            try {
               
                int padRightNum = 0;
                StringBuilder sbNotes = new StringBuilder();
                string strSQL = "spListOrderItems";
                List<Parameter> sqlParams = new List<Parameter>();
                sqlParams.Add(new Parameter("@OrderID", SqlDbType.Decimal, statusAlert.entityId));
                using(DataTable table = this.syradex.FetchSP(strSQL, sqlParams).Tables[0]) {
                    foreach(DataRow row in table.Rows) {
                        int length = row["Description"].ToString().Length;
                        if (length > padRightNum) padRightNum = length;
                    }
                    foreach(DataRow row in table.Rows) {
                        if(!row.IsNull("Price") && decimal.Parse(row["Price"].ToString())!=0) {
                            sbNotes.Append(row["Description"].ToString().PadRight(padRightNum + 0));
                            sbNotes.AppendLine(row["Price"].ToString().PadLeft(10));
                        }
                    }
                }
                return sbNotes.ToString();
            } catch(Exception exMain) {
                Log.Error(exMain);
                throw;
            }
        }

        /// <summary>
        /// Writes one audit row through spInsertAuditTrail, sending the id string as a Decimal
        /// parameter. Errors are logged and rethrown, and Process then records the alert as a
        /// failed attempt even though its email was already queued.
        /// </summary>
        public void InsertAuditTrail(string orderID, string tableName, string fieldName, string oldValue, string newValue, string updatedBy)
        {
            try
            {
                String strSQL = "spInsertAuditTrail";
                List<Parameter> sqlParams = new List<Parameter>();
                sqlParams.Add(new Parameter("@OrderID", SqlDbType.Decimal, orderID));
                sqlParams.Add(new Parameter("@TableName", SqlDbType.VarChar, tableName));
                sqlParams.Add(new Parameter("@FieldName", SqlDbType.VarChar, fieldName));
                sqlParams.Add(new Parameter("@OldValue", SqlDbType.VarChar, oldValue));
                sqlParams.Add(new Parameter("@NewValue", SqlDbType.VarChar, newValue));
                sqlParams.Add(new Parameter("@UpdatedBy", SqlDbType.VarChar, updatedBy));                
                this.syradex.FetchSP(strSQL, sqlParams);
            }
            catch (Exception exMain)
            {
                Log.Error(exMain);
                throw;
            }
        }
    }
}
