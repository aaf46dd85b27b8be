/*
 * Sends event data to a host as CSV text, with an optional PDF report, either by FTP or into a
 * folder on the file system. Settings arrive through the UpdateSettings overloads. The
 * parameterless one reads them from Configuration. The others take them as arguments, chain down
 * to the inherited retry-tier overload, and then push the FTP details into the shared FtpUtility.
 * EventUpdate turns a DataTable into comma-separated lines, may keep a local copy, and delivers
 * the text and any PDF to the destination the settings chose. The PDF bytes come from
 * GeneratePDFReport, which passes the configured report ID and stored procedure to
 * ReportGenerator.
 */
using System;
using System.IO;
using System.Text;
using log4net;
using System.Data;
using LordeVan.Utilities;
using ADODB;
using LordeVan.Utilities.Database;

namespace LordeVan.XStream.Library
{
    class EDI : HostContact
    {
        /// <summary>
        /// These are the values DestinationType is compared against after it is upper-cased.
        /// EventUpdate only tests for CONST_FTP, so any other value, not just FILESYSTEM, sends
        /// output to strFileSystemPath.
        /// </summary>
        private const string CONST_FILESYSTEM = "FILESYSTEM";
        private const string CONST_FTP = "FTP";

        private static readonly ILog _log = LogManager.GetLogger(typeof(EDI));
        private static ILog Log
        {
            get { return EDI._log; }
        }

        /// <summary>
        /// Holds the server, credentials and passive flag for every FTP upload in EventUpdate.
        /// FtpAddress reads and writes this object's server address directly instead of keeping its
        /// own copy.
        /// </summary>
        private FtpUtility ftp;
        private string strRemotePath = "";
        private string strStoredProcedure = "";
        private string strCustomReportID = "";
        private string strCustomReportSP = "";
        private string strCustomReportSPParamName = "";
        private string strEdiFileNameFormat = "";
        private string strCustomReportFileNameFormat = "";
        private string strParameterField = "";

        /// <summary>
        /// Stays empty until the parameterless UpdateSettings runs. While it is empty,
        /// EventUpdate's comparison with CONST_FTP fails and output takes the file-system branch.
        /// </summary>
        private string strDestinationType = "";
        /// <summary>
        /// Read only when the destination is not FTP. Path.Combine joins it with the CSV or report
        /// file name; an empty path leaves just the file name.
        /// </summary>
        private string strFileSystemPath = "";

        public string ParameterField { get { return strParameterField; } set { strParameterField = value; } }
        public string EdiFileNameFormat
        {
            // These accessors turn null into "", so the "name=value" string that GeneratePDFReport
            // builds from CustomReportSPParamName never contains null.
            get { return strEdiFileNameFormat ?? ""; }
            set { strEdiFileNameFormat = value ?? ""; }
        }
        public string CustomReportFileNameFormat
        {
            get { return strCustomReportFileNameFormat ?? ""; }
            set { strCustomReportFileNameFormat = value ?? ""; }
        }

        public string CustomReportSPParamName
        {
            get { return strCustomReportSPParamName ?? ""; }
            set { strCustomReportSPParamName = value ?? ""; }
        }

        public string CustomReportSP { get { return strCustomReportSP; } set { strCustomReportSP = value; } }
        public string CustomReportID { get { return strCustomReportID; } set { strCustomReportID = value; } }
        public string StoredProcedure { get { return strStoredProcedure; } set { strStoredProcedure = value; } }
        public string RemotePath { get { return strRemotePath; } set { strRemotePath = value; } }
        public string FtpAddress { get { return ftp.FTPServerAddress; } set { ftp.FTPServerAddress = value; } }

        public EDI()
        {
            Initialize();
            ftp = new FtpUtility();
        }

        public EDI(string strFtpServer, string strUsername, string strPassword)
        {
            Initialize();
            // The server and credentials go straight into FtpUtility. A later UpdateFtpSettings
            // call overwrites the username and password with the inherited Username and Password.
            ftp = new FtpUtility(strFtpServer, strUsername, strPassword);
        }

        private void Initialize()
        {

        }

        public void UpdateSettings(string strUsername, string strPassword, DateTime objUpdateTime,
            int intTier1Attempts, int intTier2Attempts, int intTier3Attempts,
            int intTier1MinuteDelay, int intTier2MinuteDelay, int intTier3MinuteDelay, int intTierDefaultDelay,
            string strFtpAddress, string strRemotePath, string strStoredProcedure)
        {
            // The first ten arguments go to the inherited overload. It runs before
            // UpdateFtpSettings, so any credentials it stores are already in place when they are
            // copied into ftp.
            UpdateSettings(strUsername, strPassword, objUpdateTime, intTier1Attempts, intTier2Attempts, intTier3Attempts, intTier1MinuteDelay, intTier2MinuteDelay,
                intTier3MinuteDelay, intTierDefaultDelay);

            UpdateFtpSettings(strFtpAddress, strRemotePath);

            this.StoredProcedure = strStoredProcedure;
        }

        public void UpdateSettings(string strUsername, string strPassword, DateTime objUpdateTime,
            int intTier1Attempts, int intTier2Attempts, int intTier3Attempts,
            int intTier1MinuteDelay, int intTier2MinuteDelay, int intTier3MinuteDelay, int intTierDefaultDelay,
            string strFtpAddress, string strRemotePath, string strStoredProcedure, string strReportID, string strReportSP, string strReportSPParamName)
        {
            // Reuses the thirteen-argument overload for everything except the three custom-report
            // values. GeneratePDFReport later needs both the report ID and the report SP to be
            // non-empty.
            UpdateSettings(strUsername, strPassword, objUpdateTime, intTier1Attempts, intTier2Attempts, intTier3Attempts, intTier1MinuteDelay, intTier2MinuteDelay,
                intTier3MinuteDelay, intTierDefaultDelay, strFtpAddress, strRemotePath, strStoredProcedure);

            this.CustomReportID = strReportID;
            this.CustomReportSP = strReportSP;
            this.CustomReportSPParamName = strReportSPParamName;
        }

        public void UpdateFtpSettings(string strFtpAddress, string strRemotePath)
        {
            ftp.FTPServerAddress = strFtpAddress;
            this.RemotePath = strRemotePath;
            // Username, Password and UsePassive are read from this object at call time. Changes
            // made to them afterwards do not reach ftp until this method runs again.
            ftp.Username = this.Username;
            ftp.Password = this.Password;
            ftp.UsePassive = this.UsePassive;
        }

        public override void UpdateSettings()
        {
            // Missing settings become empty strings, except ParameterField, which falls back to
            // "OrderID". The locals strParameterField and strEdiFileNameFormat hide the fields of
            // the same name and are stored through the properties below.
            string strFtpServer = Configuration.GetSetting("FtpAddress") ?? "";
            string strRemotePathLocal = Configuration.GetSetting("RemotePath") ?? "";
            string strSP = Configuration.GetSetting("StoredProcedure") ?? "";
            string strParameterField = Configuration.GetSetting("ParameterField") ?? "OrderID";
            string strEdiFileNameFormat = Configuration.GetSetting("EdiFileNameFormat") ?? "";
            // Upper-cased so that a setting of "filesystem" or "ftp" matches the constants.
            strDestinationType = Configuration.GetSetting("DestinationType", CONST_FTP).ToUpper();
            strFileSystemPath = Configuration.GetSetting("FileSystemPath", "");

            // Thrown before the stored procedure, FTP settings and formats are stored, so those
            // keep their previous values. strDestinationType and strFileSystemPath have already
            // been overwritten by this point.
            if (strDestinationType == CONST_FILESYSTEM && string.IsNullOrEmpty(strFileSystemPath))
            {
                Log.Error("A FileSystemPath needs to be specified when DestionType=FileSystem.");
                throw new Exception("A FileSystemPath needs to be specified when DestinationType=FileSystem.");
            }

            this.StoredProcedure = strSP;
            UpdateFtpSettings(strFtpServer, strRemotePathLocal);
            this.EdiFileNameFormat = strEdiFileNameFormat;
            this.ParameterField = strParameterField;
            ftp.UsePassive = this.UsePassive;

            string strReportID = Configuration.GetSetting("ReportID") ?? "";
            string strReportSP = Configuration.GetSetting("ReportSP") ?? "";
            string strReportSPParamName = Configuration.GetSetting("ReportSPParamName") ?? "";
            string strCustomReportFileNameFormat = Configuration.GetSetting("ReportFileNameFormat") ?? "";

            this.CustomReportID = strReportID;
            this.CustomReportSP = strReportSP;
            this.CustomReportSPParamName = strReportSPParamName;
            this.CustomReportFileNameFormat = strCustomReportFileNameFormat;
        }

        /// <summary>
        /// Returns "" on success and when there is nothing to send. If FTP or file-system delivery
        /// fails, it returns that exception's message. Failures of the local copy, and any other
        /// error, are only logged and also yield "".
        /// </summary>
        public string EventUpdate(DataTable dtData, DateTime dtEventCompleted, string strRemoteFileName, string strLocalFileName, byte[] pdfBytes, string strCustomReportFileName)
        {
            string strLastError = "";

            try
            {
                StringBuilder sb = new StringBuilder();

                // A null or empty table sends nothing, not even an empty file.
                if (dtData != null && dtData.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtData.Rows)
                    {

                        // Each row becomes its fields, each passed through CsvField and followed
                        // by a comma, and no header line is written. For a three-column row, three
                        // fields and three commas are appended; the last comma is removed below,
                        // leaving two separators.
                        foreach (DataColumn dc in dtData.Columns)
                        {
                            sb.Append(GeneralUtility.CsvField(dr[dc].ToString()));
                            sb.Append(",");
                        }

                        // Drops the comma appended after the last column, before the line break.
                        sb.Remove(sb.Length - 1, 1);
                        sb.AppendLine();
                    }

                    //Write the file locally
                    TextWriter writer = null;
                    try
                    {
                        // An empty local file name skips the local copy. A failure here is logged
                        // but does not stop the delivery below.
                        if (!String.IsNullOrEmpty(strLocalFileName))
                        {
                            writer = new StreamWriter(strLocalFileName);
                            writer.Write(sb.ToString());
                        }
                    }
                    catch (IOException iex)
                    {
                        _log.Error(iex.Message, iex);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex.Message, ex);
                    }
                    finally
                    {
                        if (writer != null)
                        {
                            writer.Close();
                            writer.Dispose();
                        }
                    }
                    try
                    {
                        // Only the exact value FTP uploads; every other destination type writes
                        // into strFileSystemPath.
                        if (strDestinationType == CONST_FTP)
                        {
                            // The CSV is sent first, so if its delivery throws, the PDF is never
                            // attempted.
                            ftp.UploadString(sb.ToString(), strRemoteFileName, RemotePath);
                        }
                        else
                        {
                            File.WriteAllText(Path.Combine(strFileSystemPath, strRemoteFileName), sb.ToString());
                        }
                        // The PDF is delivered only when bytes were supplied. It goes under
                        // strCustomReportFileName to the same destination as the CSV.
                        if (pdfBytes != null)
                        {
                            if (strDestinationType == CONST_FTP)
                            {
                                ftp.UploadBytes(pdfBytes, strCustomReportFileName, RemotePath);
                            }
                            else
                            {
                                File.WriteAllBytes(Path.Combine(strFileSystemPath, strCustomReportFileName), pdfBytes);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Delivery errors go back to the caller as text rather than being logged
                        // here.
                        strLastError = ex.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as one while building the CSV, is only logged, and the
                // method still returns the empty string.
                _log.Error("XImportError - Error processing EDI.EventUpdate.", ex);
            }

            return strLastError;
        }

        public string EventUpdate(DataTable dtData, DateTime dtEventCompleted, string strRemoteFileName, string strLocalFileName)
        {
            // pdfBytes is null, so the report delivery branch is skipped.
            return EventUpdate(dtData, dtEventCompleted, strRemoteFileName, strLocalFileName, null, null);
        }
        public string EventUpdate(DataTable dtData, DateTime dtEventCompleted, string strRemoteFileName)
        {
            // An empty local file name means no local copy is written.
            return EventUpdate(dtData, dtEventCompleted, strRemoteFileName, "");
        }

        private string GenerateFileName(DateTime dtEventCompleted)
        {
            return "export_" + dtEventCompleted.Year + dtEventCompleted.Month.ToString().PadLeft(2, '0') + dtEventCompleted.Day.ToString().PadLeft(2, '0')
             + "_" + dtEventCompleted.Hour.ToString().PadLeft(2, '0') + dtEventCompleted.Minute.ToString().PadLeft(2, '0') + dtEventCompleted.Second.ToString().PadLeft(2, '0')
             + dtEventCompleted.Millisecond.ToString().PadLeft(3, '0') + ".csv";
        }

        public byte[] GeneratePDFReport(string strReportParameter)
        {
            byte[] bytes = null;
            // Returns null unless both the report ID and its stored procedure are configured.
            if (!string.IsNullOrEmpty(CustomReportID) && !string.IsNullOrEmpty(CustomReportSP))
            {
                ReportGenerator reportGenerator = new ReportGenerator();
                // The first element is the stored procedure and the second its single parameter
                // written as name=value. For example, with CustomReportSPParamName "OrderID" and a
                // parameter of "1234", the second element is "OrderID=1234".
                bytes = reportGenerator.RunActiveReportPDF(CustomReportID, new string[] { CustomReportSP, CustomReportSPParamName + "=" + strReportParameter });
            }

            return bytes;
        }

        public byte[] GeneratePDFReport(Recordset rsReportData)
        {
            ReportGenerator reportGenerator = new ReportGenerator();
            // Nothing checks CustomReportID here. ReportGenerator parses it with long.Parse inside
            // its worker, so an empty ID surfaces as a thrown FormatException.
            return reportGenerator.RunActiveReportPDF(CustomReportID, rsReportData);
        }

    }
}
