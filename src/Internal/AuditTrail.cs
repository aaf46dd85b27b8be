/*
 * Drains an audit queue. Process reads every pending row from spGetAuditTrailQueue and turns the
 * row's deleted and inserted XML snapshots into maps of attribute name to value. It then writes
 * audit records through spInsertAuditTrail and removes the row with spDeleteAuditTrailQueue. A row
 * with both snapshots is treated as an update and yields one record per changed field, while a row
 * with only one snapshot yields a single whole-record entry. Every database call goes through the
 * one CxtbllAccess created in the constructor, and a failure in one row is logged before the loop
 * moves on to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Data;
using log4net;
using static LordeVan.XStream.Library.Log;

namespace LordeVan.XStream.Library.Internal
{
    public class AuditTrail
    {
        #region "Private fileds"

        /// <summary>
        /// Data access object used by every query and procedure call in Process; it is created once
        /// per instance in the constructor.
        /// </summary>
        private CxtbllAccess syradex;

        #endregion

        #region "Internal logging"

        private static readonly ILog _log = LogManager.GetLogger(typeof(AuditTrail));
        /// <summary>
        /// Name of the step now running. Every log line is prefixed with it, so each method sets it
        /// before logging. It is per instance and never reset, so later lines keep the last name
        /// that was set.
        /// </summary>
        private String METHOD_NAME = "";

        private static ILog Log
        {
            get { return _log; }
        }

        private void myLog(string message)
        {
            myLog(message, LogEntryType.Information);
        }
        /// <summary>
        /// Only Information and Error are written; any other LogEntryType value produces no log
        /// output.
        /// </summary>
        private void myLog(string message, LogEntryType type)
        {

            string line = String.Format("{0} - {1}", METHOD_NAME, message);
            switch (type)
            {
                case LogEntryType.Information:
                    Log.Info(line);
                    break;
                case LogEntryType.Error:
                    Log.Error(line);
                    break;
            }
        }

        #endregion "Internal Logging"

        #region "Constructor"

        /// <summary>
        /// If CxtbllAccess cannot be built, the failure is logged and rethrown, so an instance
        /// never exists without its data access object.
        /// </summary>
        public AuditTrail()
        {
            METHOD_NAME = "AuditTrail constructor";
            try
            {
                this.syradex = new CxtbllAccess();
            }
            catch (Exception exc)
            {
                myLog(string.Format("Failed to created cxtbllAccess, error: {0}", exc.Message));
                throw;
            }
        }

        #endregion "Constructor"

        #region "Methods"

        /// <summary>
        /// Handles the queue as it stands when fetched; rows queued later wait for the next call.
        /// Nothing is thrown to the caller: a failed queue fetch and each failed row are logged as
        /// errors, and Exit is logged in every case.
        /// </summary>
        public void Process()
        {
            METHOD_NAME = "Process";
            try
            {
                myLog("Enter");

                string sp = "spGetAuditTrailQueue";

                myLog(sp);

                // The queue query runs as a plain command and only its first table is used. If no
                // table comes back, the indexer throws into the outer catch and no row is
                // processed.
                using (DataTable queue = this.syradex.FetchNonSP(sp).Tables[0])
                {
                    myLog(string.Format("queue.Rows.Count: {0}", queue.Rows.Count));

                    foreach (DataRow r in queue.Rows)
                    {
                        // All work for one row sits inside this try. Any wrapped exception skips
                        // the rest of that row, including its queue delete, and the catch at the
                        // end of the loop body logs it before the next row starts.
                        try
                        {
                            string PKID = string.Empty;
                            string TablePKID = string.Empty;
                            string TableName = string.Empty;
                            string UpdateTime = string.Empty;
                            string DeletedXML = string.Empty; //deleted table
                            string InsertedXML = string.Empty; //ins table

                            // One XmlDocument serves both snapshots. LoadXml replaces its content,
                            // so the deleted map is fully read before the inserted XML is loaded.
                            XmlDocument doc = new XmlDocument();
                            Dictionary<string, string> OldList = new Dictionary<string, string>();  //DELETED
                            Dictionary<string, string> NewList = new Dictionary<string, string>(); //INSERTED
                            List<string> ignorekeys = new List<string>();

                            // The key columns are required: reading an absent column throws, and
                            // the exception is rewrapped with the column name, which aborts the
                            // row. The two XML columns below are optional instead; a failure there
                            // is only logged and leaves the text empty.
                            try {
                                PKID = r["PKID"].ToString();
                            }
                            catch (Exception exc) { throw new Exception(string.Format("Failed to get PKID, error: {0}", exc.Message)); }

                            try {
                                TablePKID = r["TablePKID"].ToString();
                            }
                            catch (Exception exc) { throw new Exception(string.Format("Failed to get TablePKID, error: {0}", exc.Message)); }

                            try {
                                TableName = r["TableName"].ToString();
                            }
                            catch (Exception exc) { throw new Exception(string.Format("Failed to get TableName, error: {0}", exc.Message)); }

                            try {
                                UpdateTime = r["UpdateTime"].ToString();
                            }
                            catch (Exception exc) { throw new Exception(string.Format("Failed to get UpdateTime, error: {0}", exc.Message)); }

                            try {
                                DeletedXML = Utilities.General.GeneralUtility.SanitizeForSQL(r["DeletedXML"].ToString());
                            }
                            catch (Exception exc) { myLog(string.Format("Failed to get deletedXML, error: {0}", exc.Message)); }

                            try {
                                InsertedXML = Utilities.General.GeneralUtility.SanitizeForSQL(r["InsertedXML"].ToString());
                            }
                            catch (Exception exc) { myLog(string.Format("Failed to get insertedXML, error: {0}", exc.Message)); }

                            #region "Get Key & Value pairs for the data that was Deleted or Inserted"

                            try {
                                if (!string.IsNullOrEmpty(DeletedXML))
                                {
                                    doc.LoadXml(DeletedXML);

                                    // The snapshot needs an element named row directly under the
                                    // document, and its attributes become the map. If there is no
                                    // such element, doc["row"] is null, and the resulting
                                    // exception is rewrapped and aborts the row.
                                    foreach (XmlAttribute attr in doc["row"].Attributes)
                                    {
                                        OldList.Add(attr.Name, attr.Value);
                                    }
                                }
                            } catch (Exception exc) { throw new Exception(string.Format("Failed to get DeletedXML attributes, error: {0}", exc.Message)); }

                            try {
                                if (!string.IsNullOrEmpty(InsertedXML))
                                {
                                    doc.LoadXml(InsertedXML);

                                    foreach (XmlAttribute attr in doc["row"].Attributes)
                                    {
                                        NewList.Add(attr.Name, attr.Value);
                                    }
                                }
                            }
                            catch (Exception exc) { throw new Exception(string.Format("Failed to get InsertedXML attributes, error: {0}", exc.Message)); }

                            #endregion

                            // The branch depends on which maps have entries, not on which columns
                            // held text, so a row element without attributes counts as absent.
                            // When both maps are empty, no audit record is written, but the queue
                            // row is still deleted below.
                            if (OldList.Count > 0 && NewList.Count > 0)
                            {//It was an updated action
                                // Except compares whole key/value pairs, so this sequence holds
                                // each pair that differs between the snapshots, and a changed
                                // field appears twice. Old {Status=A} and New {Status=B} yield
                                // (Status,A) and then (Status,B). The first item is written as an
                                // update with OldValue A and NewValue B, and ignorekeys then stops
                                // the second from being written again.
                                foreach (KeyValuePair<string, string> item in OldList.Except(NewList).Concat(NewList.Except(OldList)))
                                {
                                    // Changes to these three fields are never recorded themselves,
                                    // though UpdatedBy and UpdatedWhen are still read below to
                                    // choose the user.
                                    if (item.Key != "UpdatedBy" && item.Key != "UpdatedWhen" && item.Key != "Timestamp")
                                    {
                                        string UpdatedBy = string.Empty;
                                        string FieldName = string.Empty;
                                        string OldValue = string.Empty;
                                        string NewValue = string.Empty;

                                        bool AddedItem = false;
                                        bool DeletedItem = false;
                                        bool UpdatedItem = false;

                                        try {
                                            // Exactly one of the three flags ends up true, because
                                            // the key came from at least one of the maps.
                                            AddedItem = !OldList.ContainsKey(item.Key) && NewList.ContainsKey(item.Key);
                                            DeletedItem = OldList.ContainsKey(item.Key) && !NewList.ContainsKey(item.Key);
                                            UpdatedItem = OldList.ContainsKey(item.Key) && NewList.ContainsKey(item.Key);

                                            FieldName = item.Key;

                                            if (AddedItem)
                                            {
                                                UpdatedBy = NewList.ContainsKey("UpdatedBy") ? NewList["UpdatedBy"] : "";
                                                NewValue = NewList[item.Key];
                                            }
                                            else if (DeletedItem)
                                            {
                                                UpdatedBy = NewList.ContainsKey("UpdatedBy") ? NewList["UpdatedBy"] : (OldList.ContainsKey("UpdatedBy") ? OldList["UpdatedBy"] : "");
                                                OldValue = OldList[item.Key];
                                            }
                                            else
                                            {
                                                // When both snapshots carry the same UpdatedWhen,
                                                // the user is recorded as Unknown. Otherwise the new
                                                // snapshot's UpdatedBy is used, then the old one's,
                                                // and an empty string if neither has it.
                                                if (NewList.ContainsKey("UpdatedWhen") && OldList.ContainsKey("UpdatedWhen") &&
                                                    NewList["UpdatedWhen"].Equals(OldList["UpdatedWhen"])) { UpdatedBy = "Unknown"; }
                                                else
                                                {
                                                    UpdatedBy = NewList.ContainsKey("UpdatedBy") ? NewList["UpdatedBy"] : (OldList.ContainsKey("UpdatedBy") ? OldList["UpdatedBy"] : "");
                                                }
                                                OldValue = OldList[item.Key];
                                                NewValue = NewList[item.Key];
                                            }
                                        } catch (Exception exc) { throw new Exception(string.Format("Failed to get item.Key: {0}, AddedItem: {1}, DeletedItem: {2}, UpdatedItem: {3}, error: {4}",
                                            item.Key, AddedItem, DeletedItem, UpdatedItem, exc.Message)); }

                                        try {
                                            double v; //if the OldValue is empty and the New value is zero, don't capture it
                                            // An added field with the value "0" has an empty
                                            // OldValue, so NewValue is cleared here and the value
                                            // check below skips the record.
                                            if (string.IsNullOrEmpty(OldValue) && double.TryParse(NewValue, out v) && v == 0) { NewValue = string.Empty; }

                                            // A record is written only when a user was found
                                            // (Unknown counts) and at least one side has a value.
                                            // Once a field is written, its name goes into
                                            // ignorekeys so that its second occurrence in the
                                            // sequence is skipped.
                                            if (!ignorekeys.Contains(FieldName) && !string.IsNullOrEmpty(UpdatedBy))
                                            {
                                                if (!string.IsNullOrEmpty(OldValue) || !string.IsNullOrEmpty(NewValue))
                                                {

                                                    string SP = "spInsertAuditTrail";
                                                    List<Parameter> spParameters = new List<Parameter>();

                                                    spParameters.Add(new Parameter("@OrderID", System.Data.SqlDbType.Decimal, TablePKID));
                                                    spParameters.Add(new Parameter("@TableName", System.Data.SqlDbType.VarChar, TableName));
                                                    spParameters.Add(new Parameter("@FieldName", System.Data.SqlDbType.VarChar, FieldName));
                                                    spParameters.Add(new Parameter("@OldValue", System.Data.SqlDbType.VarChar, OldValue));
                                                    spParameters.Add(new Parameter("@NewValue", System.Data.SqlDbType.VarChar, NewValue));
                                                    spParameters.Add(new Parameter("@UpdatedBy", System.Data.SqlDbType.VarChar, UpdatedBy));

                                                    using (DataSet ignore = this.syradex.FetchSP(SP, spParameters))
                                                    {
                                                        //doing this to dispose the data table
                                                    }

                                                    ignorekeys.Add(FieldName); //add it since we've captured it
                                                }
                                            }
                                        } catch (Exception exc) { throw new Exception(string.Format("Failed to spInsertAuditTrail, error: {0}", exc.Message)); }
                                    }
                                }
                            }
                            else if (OldList.Count > 0)
                            {//It was a delete action
                                // Writes one record under the field name DELETED RECORD, with the
                                // whole deleted XML as OldValue. NewValue carries the deleted
                                // row's PostDate attribute, or an empty string when it has none.
                                try
                                {

                                    string UpdatedBy = string.Empty;
                                    string FieldName = string.Empty;
                                    string OldValue = string.Empty;
                                    string NewValue = string.Empty;

                                    NewValue = OldList.ContainsKey("PostDate") ? OldList["PostDate"] : "";   
                                    
                                    string SP = "spInsertAuditTrail";
                                    List<Parameter> spParameters = new List<Parameter>();

                                    spParameters.Add(new Parameter("@OrderID", System.Data.SqlDbType.Decimal, TablePKID));
                                    spParameters.Add(new Parameter("@TableName", System.Data.SqlDbType.VarChar, TableName));
                                    spParameters.Add(new Parameter("@FieldName", System.Data.SqlDbType.VarChar, "DELETED RECORD"));
                                    spParameters.Add(new Parameter("@OldValue", System.Data.SqlDbType.VarChar, DeletedXML));
                                    spParameters.Add(new Parameter("@NewValue", System.Data.SqlDbType.VarChar, NewValue));
                                    spParameters.Add(new Parameter("@UpdatedBy", System.Data.SqlDbType.VarChar, UpdatedBy));

                                    using (DataSet ignore = this.syradex.FetchSP(SP, spParameters))
                                    {
                                        //doing this to dispose the data table
                                    }
                                } catch (Exception exc) { throw new Exception(string.Format("Failed to spInsertAuditTrail, error: {0}", exc.Message)); }
                            }
                            else if (NewList.Count > 0)
                            {//It was an insert action
                                // Writes one record under INSERTED RECORD, with the whole inserted
                                // XML as NewValue and the user taken from the CreatedBy attribute,
                                // or empty when that attribute is absent.
                                try
                                {

                                    string UpdatedBy = NewList.ContainsKey("CreatedBy") ? NewList["CreatedBy"] : "";                                                                        
                                    
                                    string SP = "spInsertAuditTrail";
                                    List<Parameter> spParameters = new List<Parameter>();

                                    spParameters.Add(new Parameter("@OrderID", System.Data.SqlDbType.Decimal, TablePKID));
                                    spParameters.Add(new Parameter("@TableName", System.Data.SqlDbType.VarChar, TableName));
                                    spParameters.Add(new Parameter("@FieldName", System.Data.SqlDbType.VarChar, "INSERTED RECORD"));
                                    spParameters.Add(new Parameter("@OldValue", System.Data.SqlDbType.VarChar, ""));
                                    spParameters.Add(new Parameter("@NewValue", System.Data.SqlDbType.VarChar, InsertedXML));
                                    spParameters.Add(new Parameter("@UpdatedBy", System.Data.SqlDbType.VarChar, UpdatedBy));

                                    using (DataSet ignore = this.syradex.FetchSP(SP, spParameters))
                                    {
                                        //doing this to dispose the data table
                                    }
                                }
                                catch (Exception exc) { throw new Exception(string.Format("Failed to spInsertAuditTrail, error: {0}", exc.Message)); }
                            }


                            #region "Delete Audit Trail Queue"

                            // The queue row is removed only when every earlier step for it
                            // succeeded, so a row that failed here is not deleted by this pass.
                            try {
                                // This formatted text is used only for the log line; the procedure
                                // itself receives PKID as a parameter.
                                string deleteSQL = string.Format("spDeleteAuditTrailQueue @PKID={0}", PKID);

                                myLog(deleteSQL);

                                List<Parameter> deleteParameters = new List<Parameter>();
                                deleteParameters.Add(new Parameter("@PKID", System.Data.SqlDbType.VarChar, PKID));

                                using (DataSet ignore = this.syradex.FetchSP("spDeleteAuditTrailQueue", deleteParameters))
                                {
                                    //doing this to dispose the data table
                                }

                                myLog(string.Format("Successfully Processed PKID: {0}", PKID));

                            } catch (Exception exc) { throw new Exception(string.Format("Failed to spDeleteAuditTrailQueue, error: {0}", exc.Message)); }

                            #endregion

                        }
                        catch (Exception exc) { myLog(exc.Message, LogEntryType.Error); }
                    }
                }

            }
            catch (Exception exc) { myLog(exc.Message, LogEntryType.Error); }

            myLog("Exit");
        }

        #endregion

    }
}
