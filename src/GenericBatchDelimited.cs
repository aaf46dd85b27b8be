/*
 * A configurable daily batch export. UpdateSettings reads FTP, stored procedure, filename and
 * destination settings into fields that ExportAll depends on, so it must run first. ExportAll runs
 * the data procedure for today and the configured customer and writes each row as a
 * comma-separated line. One configured column can supply part of the file name instead of being
 * written out. Signature SVGs from a second procedure are rendered to temp bitmaps and zipped. The
 * zip and the text are then sent to FTP or to a file-system folder. Temporary files are deleted
 * afterwards, and failures come back as a returned message.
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
    public class GenericBatchDelimited : HostContact, IBatchContact
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(GenericBatchDelimited));
        /// <summary>
        /// Remote FTP folder for uploads; UpdateSettings writes the field directly and
        /// UpdateFtpSettings writes it again through the property.
        /// </summary>
        private string strRemotePath = "";
        /// <summary>
        /// Created by either constructor, so FtpAddress and UpdateFtpSettings can use it without a
        /// null check.
        /// </summary>
        private FtpUtility ftp;

        /// <summary>
        /// Holds "1" or "0" as text; ExportAll turns "1" into the true bit sent to the data
        /// procedure.
        /// </summary>
        private string RequireSigs;

        /// <summary>
        /// The public Configuration property and the explicit IBatchContact.Configuration both
        /// return this one instance, so both read the same settings.
        /// </summary>
        private ConfigurationSettings csConfiguration = new ConfigurationSettings();

        /// <summary>
        /// True unless the UsePassive setting is present and differs from the exact lowercase
        /// "true".
        /// </summary>
        bool bUsePassive;

        string strFtpAddress;
        string strCustID;

        string strDataStoredProcedure;
        string strSignatureStoredProcedure;
        string strDataFilenameFormat;

        /// <summary>
        /// Number of random capital letters added to the data file name; 0 or less adds none.
        /// </summary>
        int intRandomStringLength;

        /// <summary>
        /// Name of the column whose first-row value replaces "xxxx" in the file name; that column
        /// is left out of the output. Empty means every column is written.
        /// </summary>
        string strOutputFileNameDataField;

        /// <summary>
        /// Compared with the upper-cased DestinationType setting. Only FTP selects upload; any
        /// other value writes to strFileSystemPath.
        /// </summary>
        const string CONST_FILESYSTEM = "FILESYSTEM";
        const string CONST_FTP = "FTP";

        string strDestinationType;
        string strFileSystemPath;


        public ConfigurationSettings Configuration
        {
            get { return csConfiguration; }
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
            // Reads and writes straight through to the FTP client's server address.
            get { return this.ftp.FTPServerAddress; }
            set { this.ftp.FTPServerAddress = value; }
        }

        static public log4net.ILog Log
        {
            get
            {
                return _log;
            }

        }

        /// <summary>
        /// Builds an FTP client with no server or credentials; UpdateSettings fills them in later
        /// through UpdateFtpSettings.
        /// </summary>
        public GenericBatchDelimited()
        {
            this.ftp = new FtpUtility();
        }

        public GenericBatchDelimited(string strFtpServer, string strLogin, string strPassword)
        {
            this.Initialize();
            // Starts with these credentials; a later UpdateSettings call overwrites them with the
            // configured Login and Password.
            this.ftp = new FtpUtility(strFtpServer, strLogin, strPassword);
        }

        private void Initialize()
        {
        }
 
        /// <summary>
        /// Copies the inherited Username and Password and the passive flag onto the FTP client, so
        /// it must run after those are set. UpdateSettings calls it only after reading them.
        /// </summary>
        public void UpdateFtpSettings(string strFtpAddress, string strRemotePath)
        {
            ftp.FTPServerAddress = strFtpAddress;
            this.RemotePath = strRemotePath;
            ftp.Username = Username;
            ftp.Password = this.Password;
            ftp.UsePassive = this.bUsePassive;
        }

        /// <summary>
        /// Exports today's data and signatures. Errors are logged, never thrown, and their message
        /// is returned; null means success.
        /// </summary>
        public string ExportAll()
        {
            
            try
            {


                // Set objects
                CxtbllAccess bllAccess = new CxtbllAccess();
                StringBuilder builder = new StringBuilder();
                DateTime dtPostDate = System.DateTime.Now; 
                List<string> listSignatures = new List<string>();

                // Set random string for filenames
                string strTempPath = Path.GetTempPath();
                // Later names are built by plain concatenation, so the temp path needs a trailing
                // directory separator (a backslash would reach GDI+'s file save unmapped on Mono).
                if (!strTempPath.EndsWith(Path.DirectorySeparatorChar.ToString())) strTempPath += Path.DirectorySeparatorChar;

                string txtCode = null;

                // Each letter is floor(26 * r + 65) with r in [0, 1), so it lies between 65 and
                // 90, A to Z; r = 0.5 gives 78, 'N'.
                if (intRandomStringLength > 0) {
                    Random random = new Random();
                    char[] txtCodeSource = new char[intRandomStringLength];
                    for (int i = 0; i < intRandomStringLength; i++)
                    {
                        char txtChar = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * random.NextDouble() + 65)));
                        txtCodeSource[i] = txtChar;
                    }
                    txtCode = new string(txtCodeSource);
                }

                // Set filenames
                string strDataFilename = DateTime.Now.ToString(strDataFilenameFormat);
                if (intRandomStringLength > 0)
                {
                    if (strDataFilename.Contains("."))
                    {
                        // The code goes before the last dot. With format "'DATA_xxxx.csv'" and
                        // code QWE, the name is DATA_xxxxQWE.csv; a name with no dot gets the code
                        // at the end.
                        strDataFilename = strDataFilename.Insert(strDataFilename.LastIndexOf('.'), txtCode);
                    }
                    else
                    {
                        strDataFilename += txtCode;
                    }
                }

                bool bRequireSigs = false;
                // Only the exact string "1" enables signatures; UpdateSettings always stores "1"
                // or "0".
                bRequireSigs = RequireSigs == "1";

                List<Parameter> sqlParam = new List<Parameter>();
                sqlParam.Add(new Parameter("PostDate", SqlDbType.DateTime, System.DateTime.Today));
                sqlParam.Add(new Parameter("CustID", SqlDbType.VarChar, strCustID));
                sqlParam.Add(new Parameter("RequireSigs", SqlDbType.Bit, bRequireSigs));


                // Only the first table the data procedure returns is exported. Its parameters are
                // today's date at midnight, the customer ID and the signature flag.
                using (DataTable dt = bllAccess.FetchSP(strDataStoredProcedure, sqlParam).Tables[0])
                {

                    if (dt != null)
                    {
                        // Set once the name column has been seen, so only the first row's value
                        // shapes the file name. Later rows' values for that column appear neither
                        // in the name nor in the output.
                        bool bExportedCustomFileName = false;
                        foreach (DataRow row in dt.Rows)
                        {
                            foreach (DataColumn col in dt.Columns)
                            {

                                if (strOutputFileNameDataField.Length > 0)
                                {
                                    // The name match is exact and case-sensitive; every other
                                    // column is quoted with CsvField and followed by a comma.
                                    if (col.ToString() != strOutputFileNameDataField)
                                        {
                                            builder.Append(GeneralUtility.CsvField(row[col].ToString()));
                                            builder.Append(",");
                                        }
                                        else
                                        {
                                            //The following exports the file to a dynamic name, based off a field value from the data obtained
                                            if (!bExportedCustomFileName)
                                            {
                                                string strCustomFileName = !string.IsNullOrEmpty(row[col].ToString()) ? row[col].ToString() : "";
                                                // Every "xxxx" in the name is replaced, and an empty
                                                // value removes it. Continuing the example, value
                                                // C17 turns DATA_xxxxQWE.csv into DATA_C17QWE.csv.
                                                // The random code is upper-case, so it cannot form
                                                // the lower-case placeholder.
                                                strDataFilename = strDataFilename.Replace("xxxx", strCustomFileName);
                                                bExportedCustomFileName = true;
                                            }
                                        }
                                }
                                else
                                {
                                    builder.Append(GeneralUtility.CsvField(row[col].ToString()));
                                    builder.Append(",");
                                }


                            }
                            // Removes the row's trailing comma, so values a and b written as
                            // "a,b," become "a,b" before the line break.
                            builder.Remove(builder.Length - 1, 1);
                            builder.AppendLine();
                        }

                        





                        // The zip uses the same name with a SIGS prefix, in the temp folder, named
                        // once "xxxx" has been replaced.
                        string strZipFilename = strTempPath+"SIGS"+ strDataFilename + ".zip";

                        // This runs outside the inner try blocks, so an error while reading or
                        // rendering signatures goes to the outer catch and becomes the returned
                        // message.
                        listSignatures = ProcessSignatureSP(strTempPath);

                        // The trimmed text only decides whether anything is sent; the upload and
                        // file write below use the untrimmed builder, final line break included.
                        string strExport = builder.ToString().Trim();



                        // A failure zipping or sending signatures is logged only; the data file is
                        // still sent afterwards.
                        try
                        {
                                if (listSignatures.Count > 0)
                                {
                                    Log.Debug("Zipping signatures to " + strZipFilename);
                                    using (ZipFile zip = new ZipFile())
                                    {
                                        // The empty directory name puts every bitmap at the root
                                        // of the archive.
                                        zip.AddFiles(listSignatures, "");
                                        zip.Save(strZipFilename);
                                    }

                                    if (strDestinationType==CONST_FTP)
                                    {
                                        Log.Debug("Transferring zip file to FTP site.");
                                        ftp.UploadFile(strZipFilename, RemotePath);
                                    }
                                    else
                                    {
                                        Log.Debug("Moving zip files to FileSystem Path.");
                                        // File.Move throws if a file of that name already exists
                                        // in the target folder; the error is caught and logged
                                        // above. Once the move succeeds, the File.Delete below
                                        // finds no temp zip, which File.Delete allows.
                                        File.Move(strZipFilename, Path.Combine(strFileSystemPath, Path.GetFileName(strZipFilename)));
                                    }
                                }

                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error on zip and ftp of signatures.", ex);
                        }

                        // There is no catch here: a failed data send still runs the cleanup, then
                        // reaches the outer catch and becomes the returned message.
                        try
                        {
                            if (!string.IsNullOrEmpty(strExport))
                            {
                                if (strDestinationType == CONST_FTP)
                                {
                                    Log.Debug("Transferring data file to FTP site.");
                                    ftp.UploadString(builder.ToString(), strDataFilename, RemotePath);
                                }
                                else
                                {
                                    Log.Debug("Writing data to Filesystem.");
                                    // WriteAllText replaces any existing file of the same name.
                                    File.WriteAllText(Path.Combine(strFileSystemPath, strDataFilename), builder.ToString());
                                }
    
                            }
                        }
                        finally
                        {
                            // Delete files, also when the data file could not be sent
                            File.Delete(strZipFilename);
                            foreach (string strFilename in listSignatures)
                            {
                                Log.Debug("Deleting temp " + strFilename);
                                File.Delete(strFilename);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("XImportError - Error processing GenericBatchDelimited.ExportAll.", ex);
                return ex.Message;
            }
            return null;
        }

        private List<string> ProcessSignatureSP(string strTmpPath)
        {
            CxtbllAccess bllAccess = new CxtbllAccess();
            List<string> listSignatures = new List<string>();
            
            if (string.IsNullOrEmpty(strSignatureStoredProcedure))
            {
                return listSignatures;
            }

            StringBuilder query = new StringBuilder();
            
            
            query.Append(strSignatureStoredProcedure);
            
            //query building & parameter checking
            Dictionary<string, string> sp_params = new Dictionary<string, string>();
            sp_params.Add("@CustID", strCustID);
            
            // With CustID C17 this yields " @CustID='C17'". An empty CustID is rejected inside
            // AppendSPParam, which then returns "", so the procedure is called without parameters.
            string paramStr = AppendSPParam(strSignatureStoredProcedure, sp_params);

            if (!string.IsNullOrEmpty(paramStr))
            {
                query.Append(paramStr);
            }

            Log.Debug("Query:" + query.ToString());

            using (DataTable signatureDt = bllAccess.FetchGenericDataTableSP(new string[] { query.ToString() }))
            {

                Log.Info(string.Format("Getting {0} signatures.", signatureDt.Rows.Count));


                ImageHandler handle = new ImageHandler();

                foreach (DataRow row in signatureDt.Rows)
                {
                    string strSV = row["Signature"].ToString();
                    if (!string.IsNullOrEmpty(strSV))
                    {
                        Log.Debug("Converting SVG to BMP.");

                        using (Stream imagestream = new MemoryStream(handle.SVGtoBMP(strSV, false)))
                        {

                            // mono can't read certain bmp files created in .Net, so use
                            // a more generic Bitmap constructor.
                            using (Bitmap image = new Bitmap(imagestream))
                            {
                                // Every ".00" in the PKID text is removed, so 12345.00 becomes
                                // 12345.bmp in the temp folder.
                                string strTempFileName = strTmpPath + row["PKID"].ToString().Replace(".00", "") + ".bmp";
                                Log.Info(string.Format("Filename: {0}", strTempFileName));

                                // The name joins the list before Save, so the caller's cleanup
                                // also covers a file whose save stopped partway.
                                listSignatures.Add(strTempFileName);
                                // With no format given, Save writes the image in its raw format,
                                // the bitmap format it was read from.
                                image.Save(strTempFileName);
                            }
                        }
                    }
                }
            }
            return listSignatures;
        }

        

        /// <summary>
        /// Loads every setting ExportAll and the FTP client need; a null FTP or customer setting
        /// becomes "".
        /// </summary>
        public override void UpdateSettings()
        {
            this.strFtpAddress = Configuration.GetSetting("FtpAddress") ?? "";
            this.strRemotePath = Configuration.GetSetting("RemotePath") ?? "";
            this.strCustID = Configuration.GetSetting("CustID") ?? "";
            this.Password = Configuration.GetSetting("Password") ?? "";
            this.Username = Configuration.GetSetting("Login") ?? "";

            

            // Passive mode stays on when the setting is missing; only an exact lowercase "true"
            // keeps it on when the setting is present.
            this.bUsePassive = (((Configuration.GetSetting("UsePassive") ?? "true") == "true") ? true : false);

            this.strDataStoredProcedure = Configuration.GetSetting("DataStoredProcedure");
            // Left null when absent, which makes ProcessSignatureSP return no signatures.
            this.strSignatureStoredProcedure = Configuration.GetSetting("SignatureStoredProcedure");

            // A missing RequireSignatures setting is treated as "1", so signatures are required by
            // default.
            this.RequireSigs = (LordeVan.Utilities.General.GeneralUtility.ParseStringToBool(Configuration.GetSetting("RequireSignatures") ?? "1") ? "1" : "0");
            this.strDataFilenameFormat = Configuration.GetSetting("DataFilenameFormat");

            string strTmpInt = Configuration.GetSetting("RandomStringLength"); 

            // Defaults to FTP and is upper-cased, so "filesystem" matches the FILESYSTEM check
            // below.
            this.strDestinationType = Configuration.GetSetting("DestinationType", CONST_FTP).ToUpper();
            this.strFileSystemPath = Configuration.GetSetting("FileSystemPath", "");

            int num;
            // A missing or non-numeric RandomStringLength falls back to 8; an explicit "0" turns
            // the random code off.
            if (int.TryParse(strTmpInt, out num))
            {
                intRandomStringLength = num;
            }
            else
            {
                Log.Warn("Length of random string could not be parsed as an integer, using default value of 8.");
                intRandomStringLength = 8;
            }

            // Runs after Username, Password and the passive flag are read, so the FTP client gets
            // the current values.
            UpdateFtpSettings(this.strFtpAddress, this.strRemotePath);

            strOutputFileNameDataField = Configuration.GetSetting("OutputFileNameDataField") ?? ""; 


            // This check throws after every other setting has already been applied.
            if (strDestinationType == CONST_FILESYSTEM && string.IsNullOrEmpty(strFileSystemPath))
            {
                Log.Error("A FileSystemPath needs to be specified when DestionType=FileSystem.");
                throw new Exception("A FileSystemPath needs to be specified when DestinationType=FileSystem.");
            }

        }



        /// <summary>
        /// For each name/value pair, asks spCheckSPParamExist whether the procedure declares that
        /// parameter and appends " name='value'" only if it does. Single quotes are doubled. A
        /// blank name or value, or a failed check, is logged and skips that pair only. The method
        /// never throws; it returns "" when nothing was added.
        /// </summary>
        private string AppendSPParam(string sp_name, Dictionary<string, string> sp_params)
        {
            StringBuilder paramStr = new StringBuilder();
            try
            {
                if (string.IsNullOrEmpty(sp_name))
                {
                    throw new Exception("AppendSPParam:The Stored Procedure Name is blank." + sp_name);
                }

                if (sp_params == null)
                {
                    throw new Exception("AppendSPParam:There are no Params specified.");
                }


                CxtbllAccess bllAccess = new CxtbllAccess();
                foreach (var param in sp_params)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(param.Key))
                        {
                            throw new Exception("AppendSPParam:The Stored Procedure Parameter Name is blank.");
                        }

                        if (string.IsNullOrEmpty(param.Value))
                        {
                            throw new Exception("AppendSPParam:The Stored Procedure Parameter Value is blank.");
                        }



                        // Quotes in the procedure and parameter names are doubled so they stay
                        // inside the quoted literals.
                        string chkSPParamsSQL = string.Format("spCheckSPParamExist @SPName='{0}', @SPParam='{1}'", sp_name.Replace("'", "''"), param.Key.Replace("'", "''"));
                        Log.Debug("AppendSPParam:Query:" + chkSPParamsSQL);

                        using (DataTable dtSPParamChk = bllAccess.FetchGenericDataTableSP(new string[] { chkSPParamsSQL }))
                        {
                            if ((dtSPParamChk != null) && (dtSPParamChk.Rows.Count > 0))
                            {
                                // Adds a comma only once the text already contains an "@". Pairs
                                // @A=x and @B=o'k give " @A='x' ,@B='o''k'".
                                paramStr.Append(string.Format(" {0}{1}='{2}'", (paramStr.ToString().Contains("@") ? "," : string.Empty), param.Key, param.Value.Replace("'", "''")));
                                Log.Debug(paramStr.ToString());
                            }
                            else
                            {
                                Log.DebugFormat("AppendSPParam:The SP:{0} does not contain Param:{1}", sp_name, param.Key);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        Log.Error("AppendSPParam:" + ex.Message, ex);
                    }

                }
                bllAccess = null;
            }
            catch (Exception ex)
            {
                Log.Error("AppendSPParam:" + ex.Message, ex);
            }
            if (paramStr.Length > 0)
            {
                return paramStr.ToString();
            }
            else
            {
                return string.Empty;
            }
        }



        /// <summary>
        /// Explicit interface implementation that returns the same settings instance as the public
        /// Configuration property.
        /// </summary>
        ConfigurationSettings IBatchContact.Configuration
        {
            get { return csConfiguration; }
        }


    }
}
