/*
 * Runs one scheduled export. Process calls spXS_SynoLinExport for today, the customer and the
 * schedule, keeps each row's Export column as a text line, and reads an audit ID from the second
 * result table. It fetches signatures for that audit ID, renders them to temp bitmaps and zips
 * them. The zip and text go up by FTP, PGP-encrypted first when UsePGP is on. UpdateSettings must
 * run before Process; Process logs and rethrows its errors, while single signature or zip-upload
 * failures are only logged.
 */
using System.Collections.Generic;
using System.Data;


using LordeVan.XStream.Library;
using LordeVan.Utilities.General;
using System.IO;
using System;
using Ionic.Zip;
using System.Drawing;
using System.Text;

namespace LordeVan.XStream.Library
{
    public class SynoLin : HostContact, IBatch
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(SynoLin));

        private FtpUtility ftp;

        /// <summary>
        /// Holds "1" or "0", sent to the export procedure as varchar.
        /// </summary>
        private string RequireSigs;
        private bool UsePGP;

        string strFtpAddress;
        string strCustID;
        /// <summary>
        /// Key file path for PGP; UpdateSettings puts a backslash in front of any non-empty value.
        /// </summary>
        string strEncryptKeyFileName;

        private string strRemotePath = "";

        /// <summary>
        /// Hides the inherited member with new but returns the same base settings object.
        /// </summary>
        public new ConfigurationSettings Configuration
        {
            get { return base.Configuration; }
        }

        public string RemotePath
        {
            get
            {
                return this.strRemotePath;
            }
            set
            {
                strRemotePath = value;
            }
        }

        public string FtpAddress
        {
            get { return this.ftp.FTPServerAddress; }
            set { this.ftp.FTPServerAddress = value; }
        }

        static private log4net.ILog Log
        {
            get
            {
                return _log;
            }

        }

        public SynoLin()
        {
            this.ftp = new FtpUtility();

        }

        public SynoLin(string strFtpServer, string strLogin, string strPassword)
        {
            // Starts with these credentials; UpdateSettings later overwrites them through
            // UpdateFtpSettings.
            this.ftp = new FtpUtility(strFtpServer, strLogin, strPassword);
        }

        /// <summary>
        /// Copies the inherited credentials onto the FTP client; passive mode is not set here and
        /// keeps the client's current value.
        /// </summary>
        public void UpdateFtpSettings(string strFtpAddress, string strRemotePath)
        {
            ftp.FTPServerAddress = strFtpAddress;
            this.RemotePath = strRemotePath;
            ftp.Username = Username;
            ftp.Password = Password;
        }

        public void Process(DataRow rowBatch)
        {
            
            try
            {
                // A ScheduleID that is not a boxed int throws here and ends up in the outer catch,
                // which rethrows.
                int intScheduleID = (int)rowBatch["ScheduleID"];

                // Set objects
                CxtbllAccess bllAccess = new CxtbllAccess();
                StringBuilder builder = new StringBuilder();
                DateTime dtPostDate = System.DateTime.Now; 
                List<string> listSignatures = new List<string>();

                // Set random string for filenames
                string strTempPath = Path.GetTempPath();
                if (!strTempPath.EndsWith(Path.DirectorySeparatorChar.ToString())) strTempPath += Path.DirectorySeparatorChar;

                // Eight capital letters, each computed as floor(26 * r + 65), A to Z; the same
                // code is used in both the data and zip names so they pair up.
                Random random = new Random();
                char[] txtCode = new char[8];
                for (int i = 0; i < 8; i++)
                {
                    char txtChar = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * random.NextDouble() + 65)));
                    txtCode[i] = txtChar; 
                }

                // Set filenames
                string strDataFilename = "POD" + dtPostDate.ToString("MM-dd-yy") + "-" + new string(txtCode) + ".txt";
                string strZipFilename = strTempPath + "SIGS" + dtPostDate.ToString("MM-dd-yy") + "-" + new string(txtCode) + ".zip";

                List<Parameter> sqlParam = new List<Parameter>();
                // The date is passed as yyyy-MM-dd text even though the parameter is typed
                // DateTime.
                sqlParam.Add(new Parameter("@PostDate", SqlDbType.DateTime, System.DateTime.Today.ToString("yyyy-MM-dd")));
                // Single quotes are stripped from the customer ID, not doubled.
                sqlParam.Add(new Parameter("@CustId", SqlDbType.VarChar, this.strCustID.Replace("'", ""), -1));
                sqlParam.Add(new Parameter("@RequireSigs", SqlDbType.VarChar, this.RequireSigs));
                sqlParam.Add(new Parameter("@ScheduleID", SqlDbType.Int, intScheduleID));

                using (DataSet ds = bllAccess.FetchSP("spXS_SynoLinExport", sqlParam))
                {
                    int intAuditID = -1;

                    // The second result table must hold a row with an int AuditID, or the run
                    // fails and the error is rethrown.
                    using (DataTable dtAudit = ds.Tables[1])
                    {
                        intAuditID = (int)dtAudit.Rows[0]["AuditID"];
                    }

                    using (DataTable dt = ds.Tables[0])
                    {

                        if (dt != null)
                        {
                            foreach (DataRow row in dt.Rows)
                            {
                                // Each Export value is written as one line exactly as returned,
                                // with no quoting.
                                builder.AppendLine(row["Export"].ToString());
                            }
                        }
                    }

                    // Get Signatures
                    List<Parameter> sqlParamSig = new List<Parameter>();
                    // Signatures are selected by the audit ID of this run, tying them to the rows
                    // just exported.
                    sqlParamSig.Add(new Parameter("@AuditID", SqlDbType.Int, intAuditID));
                    using (DataTable signatureDt = bllAccess.FetchSP("spXS_SynoLinExport_Signature", sqlParamSig).Tables[0])
                    {

                        _log.Info(string.Format("Getting {0} signatures.", signatureDt.Rows.Count));


                        ImageHandler handle = new ImageHandler();

                        foreach (DataRow row in signatureDt.Rows)
                        {
                            // A signature that fails to render is logged and skipped; the
                            // remaining signatures are still processed.
                            try
                            {
                                string strSV = row["Signature"].ToString();
                                if (!string.IsNullOrEmpty(strSV))
                                {
                                    _log.Info("Converting SVG to BMP.");

                                    using (Stream imagestream = new MemoryStream(handle.SVGtoBMP(strSV, false)))
                                    {
                                        using (Bitmap image = new Bitmap(imagestream))
                                        {
                                            string strTempFileName = strTempPath + row["PKID"].ToString().Replace(".00", "") + ".bmp";
                                            _log.Info(string.Format("Filename: {0}", strTempFileName));

                                            listSignatures.Add(strTempFileName);
                                            image.Save(strTempFileName);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Error converting signature to bitmap, signature pkid = " + row["PKID"].ToString() + ".", ex);
                            }
                        }
                    }

                    string strExport = builder.ToString().Trim();
                    
                    try
                    {
                        if (UsePGP)
                        {
                            // A missing key file stops the run before anything is uploaded; the
                            // finally block still removes the temp files.
                            if (string.IsNullOrEmpty(strEncryptKeyFileName))
                            {
                                throw new Exception("KeyFileName setting not set");
                            }

                            EncryptDecryptUtility enc = new EncryptDecryptUtility();
                            enc.EncryptKeyFileName = strEncryptKeyFileName;
                            string strEncryptZipFilename = strZipFilename + ".pgp";

                            try
                            {
                                if (listSignatures.Count > 0)
                                {
                                    using (ZipFile zip = new ZipFile())
                                    {
                                        // Routes failures adding a file to Zip_ZipError, which
                                        // skips that entry instead of aborting the save.
                                        zip.ZipError += new EventHandler<ZipErrorEventArgs>(Zip_ZipError);
                                        zip.AddFiles(listSignatures, "");
                                        zip.Save(strZipFilename);
                                    }

                                    // The plain zip is encrypted into a .pgp copy, and only that
                                    // copy is uploaded.
                                    enc.EncryptFile(strZipFilename, strEncryptZipFilename);

                                    ftp.UploadFile(strEncryptZipFilename, RemotePath);
                                }

                            }
                            catch (Exception ex)
                            {
                                _log.Error("Error in ExportAll method.", ex);
                                Console.Error.WriteLine("exception: " + ex);
                            }

                            if (!string.IsNullOrEmpty(strExport))
                            {
                                // The data text is encrypted in memory and uploaded with .pgp
                                // added to the data file name.
                                string strEncryptedExport = enc.EncryptString(builder.ToString(), strEncryptKeyFileName);
                                ftp.UploadString(strEncryptedExport, strDataFilename + ".pgp", RemotePath);
                            }

                        
                            // Removes the encrypted zip after the data upload; the plain zip and
                            // the bitmaps are removed in the finally block.
                            File.Delete(strEncryptZipFilename);
                        }
                        else
                        {
                            try
                            {
                                if (listSignatures.Count > 0)
                                {
                                    _log.Info(string.Format("Zipping signatures to {0}.", strZipFilename));
                                    using (ZipFile zip = new ZipFile())
                                    {
                                        zip.ZipError += new EventHandler<ZipErrorEventArgs>(Zip_ZipError);
                                        zip.AddFiles(listSignatures, "");
                                        zip.Save(strZipFilename);
                                    }

                                    _log.Info("Transferring zip file to FTP site.");
                                    ftp.UploadFile(strZipFilename, RemotePath);
                                }

                            }
                            catch (Exception ex)
                            {
                                _log.Error("Error in ExportAll method.", ex);
                                Console.Error.WriteLine("exception: " + ex);
                            }

                            if (!string.IsNullOrEmpty(strExport))
                            {
                                _log.Info("Transferring data file to FTP site.");
                                ftp.UploadString(builder.ToString(), strDataFilename, RemotePath);
                            }
 
                        }
                    }
                    finally
                    {
                        // Delete files, also when an upload or the encryption throws
                        File.Delete(strZipFilename);
                        foreach (string strFilename in listSignatures)
                        {
                            File.Delete(strFilename);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the row's ConfigType and rethrows with the original stack, so the caller
                // still sees the failure.
                Log.Error("Error processing SynoLin export, ConfigType= " + rowBatch["ConfigType"].ToString(), ex);
                throw;
            }
        }

        /// <summary>
        /// handles the zip error when attempting to save.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Zip_ZipError(object sender, Ionic.Zip.ZipErrorEventArgs e)
        {
            //original default was throw if not overriden here
            Log.Error(string.Format("Failed to add {0} to zip archive {1}", e.FileName, e.ArchiveName), e.Exception);
            // Marking the entry Skip lets the archive be saved without the failed file.
            e.CurrentEntry.ZipErrorAction = ZipErrorAction.Skip;
            return;
        }

        public override void UpdateSettings()
        {
            this.strFtpAddress = Configuration.GetSetting("FtpAddress") ?? "";
            this.strRemotePath = Configuration.GetSetting("RemotePath") ?? "";
            this.strCustID = Configuration.GetSetting("CustID") ?? "";
            this.Password = Configuration.GetSetting("Password") ?? "";
            this.Username = Configuration.GetSetting("Login") ?? "";
            this.strEncryptKeyFileName = Configuration.GetSetting("KeyFileName");
            
            // A value such as keys.asc becomes \keys.asc; a missing value stays null, which the
            // PGP branch rejects.
            if(!string.IsNullOrEmpty(this.strEncryptKeyFileName)) strEncryptKeyFileName = @"\" + strEncryptKeyFileName;

            // Reads the setting named RequireSigs here, defaulting to "1" when absent.
            this.RequireSigs = LordeVan.Utilities.General.GeneralUtility.ParseStringToBool(Configuration.GetSetting("RequireSigs") ?? "1") ? "1" : "0";
            // When the UsePGP setting is missing, the string "no" is parsed in its place.
            this.UsePGP = LordeVan.Utilities.General.GeneralUtility.ParseStringToBool(Configuration.GetSetting("UsePGP") ?? "no");

            // Runs after Username and Password are read, so the FTP client gets the configured
            // credentials.
            UpdateFtpSettings(this.strFtpAddress, this.strRemotePath);
        }


    }
}
