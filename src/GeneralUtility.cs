/*
 * Static helpers for the export plug-ins. They rewrite a custom appSettings file from an XML
 * string, forward bool parsing to the general utility library, quote CSV fields, give the current
 * time shifted by the database server's clock offset, look up a time zone by postal code, and
 * queue outbound email. Each database-backed method creates its own CxtbllAccess and calls a
 * stored procedure by name. SyradexNow keeps its offsets in dictionaries on CxtbllAccess, keyed by
 * CxtbllAccess.Instance. It and the postal-code lookup log failures and return a fallback value
 * instead of throwing.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Web;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using LordeVan.Utilities.General;
using System.Xml;
using System.Drawing.Imaging;


namespace LordeVan.XStream.Library
{
    public class GeneralUtility
    {
        /// <summary>
        /// One log4net logger for every method here; the catch blocks log the message and stack
        /// trace together with the exception.
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(GeneralUtility));

        static private log4net.ILog Log
        {
            get
            {
                return _log;
            }

        }

        /// <summary>
        /// Replaces CustomSettings.config in the application base directory with the given XML,
        /// then reloads appSettings so later ConfigurationManager reads see the new values.
        /// </summary>
        public static void LoadCustomAppSettings(string strConfigXml)
        {
             
            // Points the process-wide working directory at the base directory, so the
            // Directory.GetCurrentDirectory paths below land there; the change stays in effect for
            // the whole process after this call.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            XmlDocument xml = new XmlDocument();
            // Malformed XML throws here, before the old file is deleted, so a bad payload leaves
            // the custom settings as they were.
            xml.LoadXml(strConfigXml);

            if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "CustomSettings.config")))
                    File.Delete(Path.Combine(Directory.GetCurrentDirectory(), "CustomSettings.config"));
            xml.Save(Path.Combine(Directory.GetCurrentDirectory(), "CustomSettings.config"));
            // Drops the cached appSettings section so the next read goes back to the configuration
            // files on disk.
            ConfigurationManager.RefreshSection("appSettings");            
        }

        #region object format

        [Obsolete("Use LordeVan.Utilities.General.GeneralUtility")]
        static public bool ParseStringToBool(string value)
        {
            // Passes false for the throw flag, so parse failures follow the library's non-throwing
            // path.
            return LordeVan.Utilities.General.GeneralUtility.ParseStringToBool(value, false);
        }

        static public bool ParseStringToBool(string value, bool blnThrowErrors)
        {
            return LordeVan.Utilities.General.GeneralUtility.ParseStringToBool(value, blnThrowErrors);
        }

        static public bool ParseStringToBool(string value, bool blnThrowErrors, bool defaultValue)
        {
            return LordeVan.Utilities.General.GeneralUtility.ParseStringToBool(value, blnThrowErrors, defaultValue);
        }

        /// <summary>
        /// Quotes a value holding a comma, a quote or a line break, doubling its quotes; other
        /// values are written as they are.
        /// </summary>
        static public string CsvField(string strValue)
        {
            // strValue must not be null. Example: He said "hi", x contains a quote and a comma, so
            // it becomes "He said ""hi"", x"; plain text such as abc comes back unchanged.
            if (strValue.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) >= 0)
            {
                return "\"" + strValue.Replace("\"", "\"\"") + "\"";
            }
            return strValue;
        }

        #endregion

        /// <summary>
        /// Adds the stored server-minus-local offset for the current instance to DateTime.Now. On
        /// any failure it returns the local time taken on entry, unshifted.
        /// </summary>
        static public DateTime SyradexNow()
        {
            DateTime dtNow = DateTime.Now;
            try
            {                
                // Seeding the last-run date ten days back makes the date check below true on first
                // use, so the offset gets fetched.
                if (!CxtbllAccess.TimeOffsetsLastRun.ContainsKey(CxtbllAccess.Instance))
                    CxtbllAccess.TimeOffsetsLastRun[CxtbllAccess.Instance] = DateTime.Now.Date.AddDays(-10);

                // Refetches when this instance has no offset yet or the offset was last fetched on
                // an earlier calendar day.
                if (!CxtbllAccess.TimeOffSets.ContainsKey(CxtbllAccess.Instance) || CxtbllAccess.TimeOffsetsLastRun[CxtbllAccess.Instance].CompareTo(DateTime.Now.Date) < 0)
                {
                    DataTable dtbl = GetServerTime();
                    DateTime sqlDate = (DateTime)dtbl.Rows[0]["ServerTime"];
                    DateTime appDate = DateTime.Now;
                    // Offset is server minus local: server 10:05:00 and local 10:00:00 give +5
                    // minutes, which is then added to every later DateTime.Now.
                    TimeSpan span = sqlDate.Subtract(appDate);
                    CxtbllAccess.TimeOffSets[CxtbllAccess.Instance] = span;
                    CxtbllAccess.TimeOffsetsLastRun[CxtbllAccess.Instance] = DateTime.Now.Date;
                    // Both parses throw on unexpected text after the new offset is already stored;
                    // the catch then returns the unshifted entry time for this call only.
                    long timeZoneOffset = long.Parse(dtbl.Rows[0]["Offset"].ToString());
                    bool DayLightTimeOffsetState = bool.Parse(dtbl.Rows[0]["DaylightTimeObserved"].ToString());
                }
                // The whole offset is applied, days and seconds included.
                dtNow = DateTime.Now.Add(CxtbllAccess.TimeOffSets[CxtbllAccess.Instance]);


            }
            catch (Exception ex)
            {
                _log.Error(ex.Message + ex.StackTrace, ex);
                return dtNow;
            }

            return dtNow;
        }

        /// <summary>
        /// The returned TimeZoneInfo is this library's class, not System.TimeZoneInfo, because a
        /// type in the enclosing namespace wins over the using System import. A blank postal code,
        /// an empty result, a NULL or wrongly typed column, and any database error all yield name
        /// "" and offset 0.
        /// </summary>
        static public TimeZoneInfo GetTimeZoneOffsetByPostalCode(string postalCode, DateTime date)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(postalCode))
                {
                    return new TimeZoneInfo { timezoneName = "", timezoneoffset = 0 };
                }
                
                
                CxtbllAccess bllAccess = new CxtbllAccess();
                List<Parameter> sqlParam = new List<Parameter>();
                sqlParam.Add(new Parameter("@PostalCode", SqlDbType.VarChar, postalCode, 10));
                sqlParam.Add(new Parameter("@PostDate", SqlDbType.DateTime, date));
                using (DataTable dataTable = bllAccess.FetchSP("spGetTimeZoneOffsetByPostalCode", sqlParam).Tables[0])
                {
                    // Rows[0] throws when the procedure returns no rows, and the casts throw on
                    // NULL or on a non-int ServerOffset; the catch below turns each of these into
                    // the empty result.
                    return new TimeZoneInfo { timezoneName = (string)dataTable.Rows[0]["TimeZone"], timezoneoffset = (int)dataTable.Rows[0]["ServerOffset"] };
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message + ex.StackTrace, ex);
                return new TimeZoneInfo { timezoneName = "", timezoneoffset = 0 };
            }
        }
    


        /// <summary>
        /// Runs spGetServerTime and hands back its first table; SyradexNow reads the ServerTime,
        /// Offset and DaylightTimeObserved columns of row 0.
        /// </summary>
        static DataTable GetServerTime()
        {
            CxtbllAccess bllAccess = new CxtbllAccess();
            DataTable dataTable = null;
            using (dataTable = bllAccess.FetchSP("spGetServerTime").Tables[0])
            { }
            return dataTable;
        }

        /// <summary>
        /// Queues one message by calling spInsertMailOutbox. A null or empty emailAddress queues
        /// nothing and raises no error.
        /// </summary>
        public static void QueueOutboundEmail(double orderID, string emailAddress, string subject, string body, string ccEmailAddress, string returnEmail, string returnName, byte[] attachment, string attachmentName)
        {
            if (!string.IsNullOrEmpty(emailAddress))
            {
                List<Parameter> prmEmail = new List<Parameter>();
                string debugQuery = string.Format("spInsertMailOutbox @ReturnEmailAddress='{0}',@ReturnName='{1}',@ToEmail='{2}',@Subject='{3}',@Body='{4}',@CCEmailAddress='{5}', @Attachment=@attach,@AttachmentFileName='{6}'", returnEmail, returnName, emailAddress, subject, body, ccEmailAddress, attachmentName);

                prmEmail.Add(new Parameter("@ReturnEmailAddress", SqlDbType.VarChar, returnEmail, 250));
                prmEmail.Add(new Parameter("@ReturnName", SqlDbType.VarChar, returnName, 250));
                prmEmail.Add(new Parameter("@ToEmail", SqlDbType.VarChar, emailAddress, -1));
                prmEmail.Add(new Parameter("@Subject", SqlDbType.VarChar, subject, 200));
                prmEmail.Add(new Parameter("@Body", SqlDbType.VarChar, body, -1));
                prmEmail.Add(new Parameter("@CCEmailAddress", SqlDbType.VarChar, ccEmailAddress, 100));

                // The attachment and its file name are sent only when bytes are given; otherwise
                // both parameters are left out of the call.
                if (attachment != null)
                {
                    prmEmail.Add(new Parameter("@Attachment", SqlDbType.VarBinary, attachment, -1));
                    prmEmail.Add(new Parameter("@AttachmentFileName", SqlDbType.VarChar, attachmentName, 100));
                }

                CxtbllAccess bllAccess = new CxtbllAccess();
                // FetchSP serves as the insert call here, and its returned data is not used.
                bllAccess.FetchSP("spInsertMailOutbox", prmEmail);
            }
        }
    }
}
