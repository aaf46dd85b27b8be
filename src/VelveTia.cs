/*
 * Exports job events as CSV text and uploads it by FTP under a timestamped file name. EventUpdate
 * turns each row of a DataTable into one quoted line and sends the whole text to RemotePath in one
 * FtpUtility upload. Settings come either from the long UpdateSettings overload, which sets the
 * base credentials before copying them to the FTP client, or from Configuration. UpdateFtpSettings
 * copies Username and Password at the moment it runs, so it must run after they hold their values.
 */
using System;

using System.Text;
using System.Data;

namespace LordeVan.XStream.Library
{
    class VelveTia : HostContact
    {
        private static log4net.ILog Log { get { return _log; } }

        private string strRemotePath = "";
        private string strClient = "";
        public string Client
        {
            get { return strClient; }
            set { strClient = value; }
        }
        public string RemotePath
        {
            get { return strRemotePath; }
            set { strRemotePath = value; }
        }
        /// <summary>
        /// Reads and writes the FTP client's server address directly, so it relies on the client
        /// created in each constructor.
        /// </summary>
        public string FtpAddress
        {
            get { return ftp.FTPServerAddress; }
            set { ftp.FTPServerAddress = value; }
        }

        /// <summary>
        /// Created in every constructor; all uploads and address changes go through it.
        /// </summary>
        private FtpUtility ftp;
        public VelveTia()
        {
            Initialize();
            ftp = new FtpUtility();
        }

        public VelveTia(string strFtpServer, string strUsername, string strPassword)
        {
            Initialize();
            ftp = new FtpUtility(strFtpServer, strUsername, strPassword);

        }

        public VelveTia(string strFtpServer, string strUsername, string strPassword, string strClient)
        {
            Initialize();
            ftp = new FtpUtility(strFtpServer, strUsername, strPassword);
            this.Client = strClient;
        }

        private void Initialize()
        {
        }


        
        /// <summary>
        /// Returns an empty string on success or when there are no rows; otherwise the exception
        /// message of the upload or of building the rows. Every field is quoted, with its quotes
        /// doubled.
        /// </summary>
        public string EventUpdate(DataTable dtData, string strEvent, DateTime dtEventCompleted)
        {
            string strRetVal = "";
            try
            {
                StringBuilder strbData = new StringBuilder();

                if (dtData != null && dtData.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtData.Rows)
                    {
                        // CompletedTime must be a DateTime; a DBNull or any other type throws and,
                        // once caught below, stops the whole export with nothing uploaded.
                        DateTime dt = (DateTime)dr["CompletedTime"];
                        strbData.Append("\"");
                        // Each field is trimmed and has its quotes doubled, so a"b is written as
                        // "a""b".
                        strbData.Append(dr["job_id"].ToString().Trim().Replace("\"", "\"\""));
                        strbData.Append("\",\"");
                        strbData.Append(dr["Event"].ToString().Trim().Replace("\"", "\"\""));
                        strbData.Append("\",\"");
                        strbData.Append(dr["scan_code"].ToString().Trim().Replace("\"", "\"\""));
                        strbData.Append("\",\"");
                        strbData.Append(dr["Route_id"].ToString().Trim().Replace("\"", "\"\""));
                        strbData.Append("\",\"");
                        // The completion time is written as MMddyyyyHHmmss: month, day, hour,
                        // minute and second are padded to two digits, and the year is written as
                        // is.
                        strbData.Append(dt.Month.ToString().PadLeft(2, '0') + dt.Day.ToString().PadLeft(2, '0') + dt.Year + dt.Hour.ToString().PadLeft(2, '0') + dt.Minute.ToString().PadLeft(2, '0') + dt.Second.ToString().PadLeft(2, '0'));
                        strbData.Append("\",\"");
                        strbData.Append(dr["Location_id"].ToString().Trim().Replace("\"", "\"\""));
                        strbData.Append("\",\"");
                        strbData.Append(dr["POD"].ToString().Trim().Replace("\"", "\"\""));
                        strbData.Append("\",\"");
                        // The eighth field is always empty.
                        strbData.Append("");
                        strbData.Append("\",\"");
                        // Tote_PU and Tote_Del are optional columns; when one is absent its field
                        // is written empty, so every line keeps twelve fields.
                        if (dtData.Columns.Contains("Tote_PU"))
                        {
                            strbData.Append(dr["Tote_PU"].ToString().Trim().Replace("\"", "\"\""));
                        }
                        else
                        {
                            strbData.Append("");
                        }
                        strbData.Append("\",\"");
                        if (dtData.Columns.Contains("Tote_Del"))
                        {
                            strbData.Append(dr["Tote_Del"].ToString().Trim().Replace("\"", "\"\""));
                        }
                        else
                        {
                            strbData.Append("");
                        }
                        strbData.Append("\",\"");
                        strbData.Append(dr["PkgType"].ToString().Trim().Replace("\"", "\"\""));
                        strbData.Append("\",\"");
                        // Every line ends with the fixed field X and a line break.
                        strbData.Append("X");
                        strbData.Append("\"");
                        strbData.AppendLine();
                    }

                    // The full file text is logged at debug level before the upload.
                    Log.Debug(string.Format("Exporter.EventUpdate string data={0}.", strbData.ToString()));
                    string strFileName = GenerateFileName(dtEventCompleted);

                    // Upload errors are caught here and returned, so a failed upload is logged
                    // only at debug level.
                    try
                    {
						ftp.UploadString(strbData.ToString(), strFileName, this.RemotePath);
                        Log.Debug(string.Format("Exporter.EventUpdate ftp.UploadString completed."));
                    }
                    catch (Exception exe)
                    {
                        strRetVal = exe.Message;
                        Log.Debug(string.Format("Exporter.EventUpdate ftp.UploadString failed: {0}", strRetVal));
                    }
                }
            }
            catch(Exception exe)
            {
                Log.Error("XImportError - Error processing EventUpdate.", exe);
                strRetVal = exe.Message;
            }
            return strRetVal;
        }
        /// <summary>
        /// Names follow JOBEVENT_&lt;Client&gt;_yyyyMMdd_HHmmssfff.csv with each time part padded,
        /// so two exports for the same client in the same millisecond get the same name.
        /// </summary>
        private string GenerateFileName(DateTime dtEventCompleted)
        {
            return "JOBEVENT_" + this.Client + "_" + dtEventCompleted.Year + dtEventCompleted.Month.ToString().PadLeft(2,'0') + dtEventCompleted.Day.ToString().PadLeft(2,'0') + "_" + dtEventCompleted.Hour.ToString().PadLeft(2, '0') + dtEventCompleted.Minute.ToString().PadLeft(2, '0') + dtEventCompleted.Second.ToString().PadLeft(2, '0') + dtEventCompleted.Millisecond.ToString().PadLeft(3,'0') + ".csv";
        }

        /// <summary>
        /// Applies the base settings first, so that UpdateFtpSettings copies the new Username and
        /// Password to the FTP client.
        /// </summary>
        public void UpdateSettings(string strUsername, string strPassword, DateTime objUpdateTime, int intTier1Attempts, int intTier2Attempts, int intTier3Attempts, int intTier1MinuteDelay, int intTier2MinuteDelay, int intTier3MinuteDelay, int intTierDefaultDelay, string strFtpAddress, string strRemotePath, string strClient)
        {
            UpdateSettings(strUsername, strPassword, objUpdateTime, intTier1Attempts, intTier2Attempts, intTier3Attempts, intTier1MinuteDelay, intTier2MinuteDelay, intTier3MinuteDelay, intTierDefaultDelay);
            this.UpdateFtpSettings(strFtpAddress, strRemotePath);
            this.Client = strClient;
        }
        
        /// <summary>
        /// Sets the server and remote path and copies the current base credentials into the FTP
        /// client; later changes to Username or Password reach the client only through another
        /// call.
        /// </summary>
        public void UpdateFtpSettings(string strFtpAddress, string strRemotePath)
        {
            ftp.FTPServerAddress = strFtpAddress;
            this.RemotePath = strRemotePath;
            ftp.Username = this.Username;
            ftp.Password = this.Password;
        }
        /// <summary>
        /// Reads the FTP address, remote path and client from Configuration, using an empty string
        /// when a setting is absent; the credentials copied to the FTP client are whatever the base
        /// class holds at that moment.
        /// </summary>
        public override void UpdateSettings()
        {
            string strFTPAddress = Configuration.GetSetting("FtpAddress") ?? "";
            string strRemotePath = Configuration.GetSetting("RemotePath") ?? "";
            string strClient = Configuration.GetSetting("Client") ?? "";

            UpdateFtpSettings(strFTPAddress, strRemotePath);
            this.Client = strClient;
        }

        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(VelveTia));
    }
}
