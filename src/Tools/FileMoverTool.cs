/*
 * Moves files from a source (a local directory, FTP or SFTP) to one or more destination exporters
 * held by a FileMover, with the run configured by settings looked up through GetSetting.
 * UpdateSettings must run first: it reads and validates every setting, opens the source client,
 * fills a FileMoverSettingsTranslator and builds _fileMover from its translation. ExportAll then
 * runs Process, which lists the matching source names, reads each file as bytes or text, hands the
 * data to FileMover.ExportFile, optionally deletes the source file and finally disposes the SFTP
 * session. The public destination properties forward later changes into the matching exporter
 * inside _fileMover. Failures go through LogFTPError, which raises emailError and writes one error
 * log line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using LordeVan.Utilities.General;
using LordeVan.XStream.Library.Tools.FileMoverUtility;

namespace LordeVan.XStream.Library.Tools
{
    /// <summary>
    /// The run order is UpdateSettings followed by ExportAll. Most state is filled by
    /// UpdateSettings, and the destination exporters exist only inside _fileMover once that call
    /// has got past its source setup.
    /// </summary>
    public class FileMoverTool : Tool, IBatchContact, IDisposable, IManagedErrorEmailPlugin
    {
        #region Settings Keys

        /// <summary>
        /// Setting names read through GetSetting in UpdateSettings. The Source keys configure where
        /// files are read from. The keys whose values start with FileSystem, FTP, SFTP or HTTP
        /// configure the destination. The Email keys fill the email properties.
        /// KEY_DeleteSourceFile also serves as the log message in DeleteSourceFile.
        /// </summary>
        public const string KEY_SourceType = "SourceType";
        public const string KEY_DestinationType = "DestinationType";
        public const string KEY_FilenamePattern = "FilenamePattern";
        public const string KEY_DeleteSourceFile = "DeleteSourceFile";

        /// <summary>
        /// Host, user, password and port are used only for an FTP or SFTP source. The timeouts and
        /// the session-log, verbose and ForceV3 flags go only to the SFTP client, and the SSL flag
        /// goes only to the FTP client.
        /// </summary>
        public const string KEY_SrcUsername = "SourceUsername";
        public const string KEY_SrcPassword = "SourcePassword";
        public const string KEY_SrcPath = "SourcePath";
        public const string KEY_SrcHost = "SourceHost";
        public const string KEY_SrcPort = "SourcePort";
        public const string KEY_SrcConnectTimeout = "SourceConnectTimeout";
        public const string KEY_SrcIdleTimeout = "SourceIdleTimeout";
        public const string KEY_SrcFtpUseSsl = "SourceFTPUseSSL";
        public const string KEY_SrcTreatAsBinary = "SourceTreatAsBinary";
        public const string KEY_SrcKeepSessionLog = "SourceKeepSessionLog";
        public const string KEY_SrcVerboseLogging = "SourceVerboseLogging";
        public const string KEY_SrcForceV3 = "SourceForceV3";

        /// <summary>
        /// Destination values are copied into the translator rather than into this class's
        /// properties, and the translator's output builds the FileMover exporters.
        /// </summary>
        public const string KEY_DstFSPath = "FileSystemPath";

        public const string KEY_DstFtpHost = "FTPHost";
        public const string KEY_DstFtpUsername = "FTPUsername";
        public const string KEY_DstFtpPassword = "FTPPassword";
        public const string KEY_DstFtpPath = "FTPPath";
        public const string KEY_DstFtpPort = "FTPPort";
        public const string KEY_DstFtpUseSsl = "FTPUseSSL";

        public const string KEY_DstSftpHost = "SFTPHost";
        public const string KEY_DstSftpUsername = "SFTPUsername";
        public const string KEY_DstSftpPassword = "SFTPPassword";
        public const string KEY_DstSftpPath = "SFTPPath";
        public const string KEY_DstSftpPort = "SFTPPort";
        public const string KEY_DstSftpConnectTimeout = "SFTPConnectTimeout";
        public const string KEY_DstSftpIdleTimeout = "SFTPIdleTimeout";
        public const string KEY_DstSftpAllowOverwrite = "SFTPAllowOverWrite";
        public const string KEY_SFTPKeepSessionLog = "SFTPKeepSessionLog";
        public const string KEY_SFTPVerboseLogging = "SFTPVerboseLogging";
        public const string KEY_SFTPForceV3 = "SFTPForceV3"; // Chilkat ssh bug work-around

        /// <summary>
        /// An empty or whitespace HTTPURI fails UpdateSettings when the HTTP destination bits are
        /// set. A missing HTTPContentType falls back to form-urlencoded.
        /// </summary>
        public const string KEY_DstHttpUri = "HTTPURI";
        public const string KEY_DstHttpContentType = "HTTPContentType";

        /// <summary>
        /// These keys fill the Email properties. Of these, this class itself reads only EmailBody,
        /// as the first part of the logged error text.
        /// </summary>
        public const string KEY_EmailFrom = "EmailFrom";
        public const string KEY_EmailFromName = "EmailFromName";
        public const string KEY_EmailTo = "EmailTo";
        public const string KEY_EmailSubject = "EmailSubject";
        public const string KEY_EmailBody = "EmailBody";
        #endregion Settings Keys

        /// <summary>
        /// Shared by all instances. It receives the settings warnings, the per-method errors and
        /// the summary line written by LogFTPError.
        /// </summary>
        private static readonly log4net.ILog _Log = log4net.LogManager.GetLogger(typeof(FileMoverTool));

        /// <summary>
        /// Built at the end of UpdateSettings and null before it. SendByteData and SendFileFromDisk
        /// call its ExportFile, and the destination property setters search its exporters list.
        /// </summary>
        private FileMover _fileMover;
        /// <summary>
        /// Created by UpdateSettings only when Source is FTP. Otherwise it is null, and the FTP
        /// list, read and delete paths then do nothing.
        /// </summary>
        private FtpUtility SrcFTP;
        /// <summary>
        /// The SFTP source session. UpdateSettings creates it for an SFTP source,
        /// GetFilenamesFromSFTP replaces it at the start of every listing, and Dispose closes it.
        /// </summary>
        private SftpUtility SrcSFTP;

        /// <summary>
        /// Raised with the raw exception when a disk upload fails, and with a WebException wrapping
        /// the error in LogFTPError. It is not raised when nothing is subscribed.
        /// </summary>
        public event ErrorEmailEventHandler emailError;

        /// <summary>
        /// Chooses the branch in every list, read and delete method. HTTP or any other value throws
        /// "Unsupported file source type".
        /// </summary>
        public FileTransportType Source { get; set; }

        public FileTransportType Destination { get; set; }

        /// <summary>
        /// Wildcard used when listing the source. UpdateSettings turns a missing or empty value
        /// into "*", which matches every file.
        /// </summary>
        public string FilenamePattern { get; set; }

        /// <summary>
        /// When true, Process deletes each source file right after that file has been sent.
        /// </summary>
        public bool DeleteFile { get; set; }

        //Source Config Props

        public string SrcPath { get; set; }

        public string SrcHost { get; set; }

        public int SrcPort { get; set; }

        public string SrcUser { get; set; }

        public string SrcPass { get; set; }

        public int SrcConnTimeout { get; set; }

        public int SrcIdleTimeout { get; set; }

        public bool SrcFtpUseSSL { get; set; }

        public bool SrcTreatAsBinary { get; set; }

        public bool SrcKeepSessionLog { get; set; }

        public bool SrcVerboseLogging { get; set; }

        /// <summary>
        /// Copied from the SFTP session's log in the catch blocks before LogFTPError runs, so the
        /// emailed and logged text can carry it. It stays unset until an SFTP error happens while
        /// SrcKeepSessionLog is on.
        /// </summary>
        public string SrcSessionLog { get; set; }

        public bool SrcForceV3 { get; set; }


        //FTP config props
        private bool UpdateFileMoverFtpProperty(Action<FtpExporter> updateAction)
        {
            // Before UpdateSettings has built the FileMover there are no exporters to update, so
            // it returns false and changes nothing. The setters ignore the result and still store
            // their backing field.
            if (_fileMover == null)
            {
                return false;
            }

            // Applies the action to the first exporter that both carries the FTP exporter name and
            // is an FtpExporter, then returns true. An exporter with that name but another type is
            // skipped, and the search goes on.
            foreach (iFileMoverExporter exporter in _fileMover.exporters)
            {
                if (exporter.name == FileMoverSettingsTranslator.FTP_EXPORTER_NAME)
                {
                    FtpExporter ftpExport = exporter as FtpExporter;
                    if (ftpExport != null)
                    {
                        updateAction(ftpExport);
                        return true;
                    }
                }
            }
            return false;
        }


        private string _FtpHost = null;

        /// <summary>
        /// Every destination property below follows this pattern. A changed value is pushed into
        /// the matching exporter first and then stored, while an equal value skips the exporter.
        /// For example, changing FtpHost from "a" to "b" after UpdateSettings sets the FTP
        /// exporter's remoteAddress to "b".
        /// </summary>
        public string FtpHost
        {
            get { return _FtpHost; }
            set
            {
                if (value != _FtpHost)
                {
                    UpdateFileMoverFtpProperty(f => f.remoteAddress = value);
                }
                _FtpHost = value;
            }
        }

        private string _FtpUser;

        public string FtpUser
        {
            get { return _FtpUser; }
            set
            {
                if (value != _FtpUser)
                {
                    UpdateFileMoverFtpProperty(f => f.username = value);
                }
                _FtpUser = value;
            }
        }

        private string _FtpPass;

        public string FtpPass
        {
            get { return _FtpPass; }
            set
            {
                if (value != _FtpPass)
                {
                    UpdateFileMoverFtpProperty(f => f.password = value);
                }
                _FtpPass = value;
            }
        }

        private string _FtpPath;

        public string FtpPath
        {
            get { return _FtpPath; }
            set
            {
                if (value != _FtpPath)
                {
                    UpdateFileMoverFtpProperty(f => f.remoteFilePath = value);
                }
                _FtpPath = value;
            }
        }

        private string _FtpPort;

        /// <summary>
        /// Kept as text because the translator takes the FTP port as a string. Once an FTP exporter
        /// exists, a new value must parse as an int: int.Parse throws for null, empty or
        /// non-numeric input, and the backing field then keeps its old value.
        /// </summary>
        public string FtpPort
        {
            get { return _FtpPort; }
            set
            {
                if (value != _FtpPort)
                {
                    UpdateFileMoverFtpProperty(f => f.port = int.Parse(value));
                }
                _FtpPort = value;
            }
        }

        private bool _FtpUseSSL;

        public bool FtpUseSSL
        {
            get { return _FtpUseSSL; }
            set
            {
                if (value != _FtpUseSSL)
                {
                    UpdateFileMoverFtpProperty(f => f.boolUseSSL = value);
                }
                _FtpUseSSL = value;
            }
        }

        //FileSystem config props

        private bool UpdateFilemoverFileSystemExport(Action<LocalExporter> updateAction)
        {
            // Same lookup as the FTP helper, for the exporter named as the file-system exporter
            // and typed LocalExporter. It returns false before UpdateSettings.
            if (_fileMover == null)
            {
                return false;
            }

            foreach (iFileMoverExporter exporter in _fileMover.exporters)
            {
                if (exporter.name == FileMoverSettingsTranslator.FILESYSTEM_EXPORTER_NAME)
                {
                    LocalExporter fsExport = exporter as LocalExporter;
                    if (fsExport != null)
                    {
                        updateAction(fsExport);
                        return true;
                    }
                }
            }
            return false;
        }

        private string _FSPath;

        /// <summary>
        /// Changes the directory the local exporter writes into; the pattern is the same as for
        /// FtpHost.
        /// </summary>
        public string FSPath
        {
            get { return _FSPath; }
            set
            {
                if (_FSPath != value)
                {
                    UpdateFilemoverFileSystemExport(f => f.directory = value);
                }
                _FSPath = value;
            }
        }

        //SFTP config props

        private bool UpdateFilemoverSFTPExport(Action<SftpExporter> updateAction)
        {
            // Same lookup as the FTP helper, for the exporter named as the SFTP exporter and typed
            // SftpExporter.
            if (_fileMover == null)
            {
                return false;
            }

            foreach (iFileMoverExporter exporter in _fileMover.exporters)
            {
                if (exporter.name == FileMoverSettingsTranslator.SFTP_EXPORTER_NAME)
                {
                    SftpExporter sftpExport = exporter as SftpExporter;
                    if (sftpExport != null)
                    {
                        updateAction(sftpExport);
                        return true;
                    }
                }
            }
            return false;
        }

        private string _SftpHost;

        public string SftpHost
        {
            get { return _SftpHost; }
            set
            {
                if (value != _SftpHost)
                {
                    UpdateFilemoverSFTPExport(f => f.host = value);
                }
                _SftpHost = value;
            }
        }

        private string _SftpUser;

        public string SftpUser
        {
            get { return _SftpUser; }
            set
            {
                if (value != _SftpUser)
                {
                    UpdateFilemoverSFTPExport(f => f.user = value);
                }
                _SftpUser = value;
            }
        }

        private string _SftpPass;

        public string SftpPass
        {
            get { return _SftpPass; }
            set
            {
                if (value != _SftpPass)
                {
                    UpdateFilemoverSFTPExport(f => f.password = value);
                }
                _SftpPass = value;
            }
        }

        private string _SftpPath;

        public string SftpPath
        {
            get { return _SftpPath; }
            set
            {
                if (value != _SftpPath)
                {
                    UpdateFilemoverSFTPExport(f => f.path = value);
                }
                _SftpPath = value;
            }
        }

        private int _SftpPort;

        /// <summary>
        /// Unlike FtpPort, this value is already numeric, so nothing is parsed when it is pushed to
        /// the exporter.
        /// </summary>
        public int SftpPort
        {
            get { return _SftpPort; }
            set
            {
                if (value != _SftpPort)
                {
                    UpdateFilemoverSFTPExport(f => f.port = value);
                }
                _SftpPort = value;
            }
        }

        private int _SftpConnTimeout;

        public int SftpConnTimeout
        {
            get { return _SftpConnTimeout; }
            set
            {
                if (value != _SftpConnTimeout)
                {
                    UpdateFilemoverSFTPExport(f => f.connectTimeout = value);
                }
                _SftpConnTimeout = value;
            }
        }

        private int _SftpIdleTimeout;

        public int SftpIdleTimeout
        {
            get { return _SftpIdleTimeout; }
            set
            {
                if (value != _SftpIdleTimeout)
                {
                    UpdateFilemoverSFTPExport(f => f.idleTimeout = value);
                }
                _SftpIdleTimeout = value;
            }
        }

        private bool _SftpKeepSessionLog;

        public bool SftpKeepSessionLog
        {
            get { return _SftpKeepSessionLog; }
            set
            {
                if (value != _SftpKeepSessionLog)
                {
                    UpdateFilemoverSFTPExport(f => f.KeepSessionLog = value);
                }
                _SftpKeepSessionLog = value;
            }
        }

        private bool _SftpVerboseLogging;

        public bool SftpVerboseLogging
        {
            get { return _SftpVerboseLogging; }
            set
            {
                if (value != _SftpVerboseLogging)
                {
                    UpdateFilemoverSFTPExport(f => f.VerboseLogging = value);
                }
                _SftpVerboseLogging = value;
            }
        }

        private string _SftpSessionLog;

        /// <summary>
        /// A plain property that, unlike the other SFTP properties, is never pushed into the
        /// exporter. UpdateSettings loads it from the translator.
        /// </summary>
        public string SftpSessionLog
        {
            get { return _SftpSessionLog; }
            set { _SftpSessionLog = value; }
        }

        private bool _SftpForceV3;

        public bool SftpForceV3 // Work-around for Chilkat SSH bug
        {
            get { return _SftpForceV3; }
            set
            {
                if (value != _SftpForceV3)
                {
                    UpdateFilemoverSFTPExport(f => f.ForceV3 = value);
                }
                _SftpForceV3 = value;
            }
        }

        //HTTP config props
        private bool UpdateFilemoverHTTPExport(Action<HttpExporter> updateAction)
        {
            // Same lookup as the FTP helper, for the exporter named as the HTTP exporter and typed
            // HttpExporter.
            if (_fileMover == null)
            {
                return false;
            }

            foreach (iFileMoverExporter exporter in _fileMover.exporters)
            {
                if (exporter.name == FileMoverSettingsTranslator.HTTP_EXPORTER_NAME)
                {
                    HttpExporter httpExport = exporter as HttpExporter;
                    if (httpExport != null)
                    {
                        updateAction(httpExport);
                        return true;
                    }
                }
            }
            return false;
        }

        private string _HttpUri;

        public string HttpUri
        {
            get { return _HttpUri; }
            set
            {
                if (value != _HttpUri)
                {
                    UpdateFilemoverHTTPExport(f => f.url = value);
                }
                _HttpUri = value;
            }
        }

        private string _HttpContentType;

        /// <summary>
        /// Changes the content type the HTTP exporter sends; the pattern is the same as for
        /// FtpHost.
        /// </summary>
        public string HttpContentType
        {
            get { return _HttpContentType; }
            set
            {
                if (value != _HttpContentType)
                {
                    UpdateFilemoverHTTPExport(f => f.contentType = value);
                }
                _HttpContentType = value;
            }
        }

        /// <summary>
        /// Filled from the Email settings in UpdateSettings, which supplies defaults only for a
        /// null subject or body.
        /// </summary>
        public string EmailFrom { get; set; }

        public string EmailFromName { get; set; }

        public string EmailTo { get; set; }

        public string EmailSubject { get; set; }

        public string EmailBody { get; set; }

        /// <summary>
        /// Handles the listed files in order: read, send, then delete if asked. An exception from
        /// any step propagates out, so later files are not handled, the current file is not deleted
        /// and the Dispose call at the end is not reached.
        /// </summary>
        private void Process()
        {
            IEnumerable<string> files = GetSourceFilenames();
            foreach (string file in files)
            {
                // Binary mode sends the bytes exactly as read. Text mode reads a string, which
                // SendStringData encodes as UTF-8 before export.
                if (SrcTreatAsBinary)
                {
                    byte[] data = GetFileDataBytes(file);
                    SendByteData(data, file);
                }
                else
                {
                    string data = GetFileData(file);
                    SendStringData(data, file);
                }

                // Reached only after the send returned without throwing. A file whose read gave
                // null, such as an FTP source with no client, is not sent but is still passed
                // here.
                if (DeleteFile)
                {
                    DeleteSourceFile(file);
                }
            }

            // Closes the SFTP source session after a full pass. The next listing opens a new
            // session in GetFilenamesFromSFTP.
            Dispose();
        }

        public string GetFileData(string filename)
        {
            string fileData = null;

            try
            {
                // Local files are read from SrcPath joined with the bare name that
                // GetSourceFilenames returned.
                switch (Source)
                {
                    case FileTransportType.FileSystem:
                        fileData = FileSystemUtility.ReadEntireFile(Path.Combine(SrcPath, filename));
                        break;
                    case FileTransportType.FTP:
                        fileData = GetFileDataFromFTP(filename);
                        break;
                    case FileTransportType.SFTP:
                        fileData = GetFileDataFromSFTP(filename);
                        break;
                    case FileTransportType.HTTP:
                    default:
                        throw new Exception("Unsupported file source type");
                }
            }
            catch (Exception)
            {
                // Rethrows the same exception with its stack kept; nothing is logged at this
                // level.
                throw;
            }

            return fileData;
        }

        /// <summary>
        /// Byte counterpart of GetFileData, with the same source switch. Process uses it when
        /// SrcTreatAsBinary is set.
        /// </summary>
        private byte[] GetFileDataBytes(string filename)
        {
            byte[] fileData = null;

            try
            {
                switch (Source)
                {
                    case FileTransportType.FileSystem:
                        fileData = FileSystemUtility.ReadEntireFileBytes(Path.Combine(SrcPath, filename));
                        break;
                    case FileTransportType.FTP:
                        fileData = GetFileDataFromFTPBytes(filename);
                        break;
                    case FileTransportType.SFTP:
                        fileData = GetFileDataFromSFTPBytes(filename);
                        break;
                    case FileTransportType.HTTP:
                    default:
                        throw new Exception("Unsupported file source type");
                }
            }
            catch (Exception)
            {
                throw;
            }

            return fileData;
        }

        /// <summary>
        /// Returns names without their directory, so every later read and delete can join them with
        /// SrcPath again.
        /// </summary>
        public string[] GetSourceFilenames()
        {
            string[] filenames = null;

            try
            {
                switch (Source)
                {
                    case FileTransportType.FileSystem:
                        // Lists only the top level of SrcPath, matched against FilenamePattern by
                        // Directory.GetFiles rules. The loop strips the directory, so
                        // "C:\in\a.csv" becomes "a.csv".
                        filenames = Directory.GetFiles(SrcPath, FilenamePattern, SearchOption.TopDirectoryOnly);
                        for (int i = 0; i < filenames.Length; i++)
                        {
                            filenames[i] = Path.GetFileName(filenames[i]);
                        }
                        break;
                    case FileTransportType.FTP:
                        filenames = GetFilenamesFromFTP();
                        break;
                    case FileTransportType.SFTP:
                        filenames = GetFilenamesFromSFTP();
                        break;
                    case FileTransportType.HTTP:
                    default:
                        // An HTTP source throws ApplicationException here, while the read and
                        // delete switches throw a plain Exception.
                        throw new ApplicationException("Unsupported file source type");
                }
            }
            catch (Exception)
            {
                throw;
            }

            return filenames;
        }

        /// <summary>
        /// Returns an empty array when no FTP client exists or the server answers 550 (file
        /// unavailable). An empty or absent directory therefore counts as nothing to move rather
        /// than as an error.
        /// </summary>
        private string[] GetFilenamesFromFTP()
        {
            string[] Filenames = new string[0];
            try
            {
                if (SrcFTP != null)
                {
                    Filenames = SrcFTP.GetFiles(FilenamePattern, SrcPath);
                }
            }
            catch (WebException webEx)
            {
                // A direct 550 answer only logs a warning. Any other WebException is logged,
                // reported through LogFTPError and rethrown as a nonFatalPluginException that
                // carries only the message.
                if (webEx.Status == WebExceptionStatus.ProtocolError && ((FtpWebResponse)webEx.Response).StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    _Log.Warn("GetFilenamesFromFTP", webEx);
                }
                else
                {
                    _Log.Error("GetFilenamesFromFTP", webEx);
                    LogFTPError(webEx);
                    throw new nonFatalPluginException(webEx.Message);
                }
            }
            catch (Exception ex)
            {
                // Handles the same 550 answer when the WebException arrives wrapped in another
                // exception. Any other exception is rethrown unchanged, without a LogFTPError
                // report at this point.
                WebException webEx = null;

                try
                {
                    webEx = ex.InnerException as WebException;
                }
                catch (Exception)
                {
                    // safe - eat exception that is thrown trying when getting inner exception
                }
                if (webEx != null && webEx.Status == WebExceptionStatus.ProtocolError &&
                    ((FtpWebResponse)webEx.Response).StatusCode ==
                    FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    _Log.Warn("GetFilenamesFromFTP", webEx);
                }
                else
                {
                    throw;
                }
            }
            return Filenames;
        }

        /// <summary>
        /// Opens a new SFTP session for each listing, so a session closed by Dispose after the
        /// previous pass is not reused. The reads and deletes that follow in the same pass use this
        /// new session.
        /// </summary>
        private string[] GetFilenamesFromSFTP()
        {
            string[] Filenames = null;
            try
            {
                // A new SFTP session is opened here using the source settings, and it replaces the
                // one created in UpdateSettings or the previous run, which is closed first if open.
                if (SrcSFTP != null && SrcSFTP.Initialized)
                {
                    SrcSFTP.Dispose();
                }
                SrcSFTP = new SftpUtility(
                    SrcHost, SrcUser, SrcPass, SrcPort, SrcConnTimeout, SrcIdleTimeout, SrcKeepSessionLog,
                    SrcVerboseLogging, SrcForceV3);
                // The SFTP client takes the path first and the pattern second, the reverse of the
                // FTP GetFiles call.
                Filenames = SrcSFTP.GetMatchingFilenames(SrcPath, FilenamePattern);
            }
            catch (Exception ex)
            {
                // The session log is copied before LogFTPError so that the reported text includes
                // it.
                if (SrcKeepSessionLog)
                {
                    SrcSessionLog = SrcSFTP.SessionLog;
                }
                _Log.Error("GetFilenamesFromSFTP", ex);
                LogFTPError(ex);
                throw;
            }
            return Filenames;
        }

        /// <summary>
        /// Hands the bare name and SrcPath to the FTP client as separate arguments. It returns null
        /// when no FTP client exists.
        /// </summary>
        public string GetFileDataFromFTP(string filename)
        {
            string Data = null;
            if (SrcFTP != null)
            {
                Data = SrcFTP.DownloadFileToString(filename, SrcPath, false);
            }
            return Data;
        }

        /// <summary>
        /// Byte counterpart of GetFileDataFromFTP. It also returns null when no FTP client exists.
        /// </summary>
        public byte[] GetFileDataFromFTPBytes(string filename)
        {
            byte[] Data = null;
            if (SrcFTP != null)
            {
                Data = SrcFTP.DownloadFileToBytes(filename, SrcPath, false);
            }
            return Data;
        }

        /// <summary>
        /// Ensures exactly one trailing slash before a name is appended: "/in" becomes "/in/" and
        /// "/in/" stays as it is. An empty path yields "/", which puts the name at the root.
        /// </summary>
        private string GetFtpPath(string path)
        {
            return path.EndsWith("/") ? path : path + "/";
        }

        public string GetFileDataFromSFTP(string filename)
        {
            string Data = null;
            try
            {
                if (SrcSFTP != null)
                {
                    // The SFTP client takes one full remote path, so "/in" and "a.csv" give
                    // "/in/a.csv".
                    Data = SrcSFTP.DownloadFileToString(GetFtpPath(SrcPath) + filename);
                }
            }
            catch (Exception ex)
            {
                if (SrcKeepSessionLog)
                {
                    SrcSessionLog = SrcSFTP.SessionLog;
                }
                _Log.Error("GetFileDataFromSFTP", ex);
                LogFTPError(ex);
                throw;
            }
            return Data;
        }

        /// <summary>
        /// Byte counterpart of GetFileDataFromSFTP, with the same path building and the same
        /// session-log copy before LogFTPError.
        /// </summary>
        public byte[] GetFileDataFromSFTPBytes(string filename)
        {
            byte[] Data = null;
            try
            {
                if (SrcSFTP != null)
                {
                    Data = SrcSFTP.DownloadFileToBytes(GetFtpPath(SrcPath) + filename);
                }
            }
            catch (Exception ex)
            {
                if (SrcKeepSessionLog)
                {
                    SrcSessionLog = SrcSFTP.SessionLog;
                }
                _Log.Error("GetFileDataFromSFTPBytes", ex);
                LogFTPError(ex);
                throw;
            }
            return Data;
        }

        /// <summary>
        /// Only forwards to SendStringData.
        /// </summary>
        [Obsolete("Use the better named SendStringData method for uploading string or SendFileFromDisk to send an actual file.")]
        public void SendFile(string data, string filename)
        {
            SendStringData(data, filename);
        }

        /// <summary>
        /// Null data is ignored without an error. Other text goes out as UTF-8 bytes, so "é"
        /// becomes two bytes.
        /// </summary>
        public void SendStringData(string data, string filename)
        {
            if (data != null)
            {
                SendByteData(Encoding.UTF8.GetBytes(data), filename);
            }
        }

        /// <summary>
        /// Forwards to SendFileFromDisk with the same two names.
        /// </summary>
        public void UploadFile(string srcFilename, string dstFilename)
        {
            SendFileFromDisk(srcFilename, dstFilename);
        }

        /// <summary>
        /// Streams a local file to the destination under dstFilename. A null or empty name on
        /// either side returns without doing anything.
        /// </summary>
        public void SendFileFromDisk(string srcFilename, string dstFilename)
        {
            if (string.IsNullOrEmpty(srcFilename) || string.IsNullOrEmpty(dstFilename))
            {
                return;
            }

            try
            {
                // Needs _fileMover, so UpdateSettings must have completed first.
                _fileMover.ExportFile(dstFilename, new FileStream(srcFilename, FileMode.Open, FileAccess.Read));
            }
            catch (Exception ex)
            {
                // A failed upload raises emailError with the raw exception and is rethrown. It
                // skips the logging and LogFTPError steps that SendByteData uses.
                if (emailError != null)
                {
                    emailError(ex);
                }
                throw;
            }
        }


        /// <summary>
        /// Reports an error two ways: emailError subscribers get a WebException wrapping ex with
        /// the built message, and the log gets one error line built from the parameter list. The
        /// session log is appended only when kept and non-empty, so callers copy SrcSessionLog
        /// before calling this.
        /// </summary>
        private void LogFTPError(Exception ex)
        {
            string errorMessage = "An Error has Occurred when attempting to process an FTP request.";
            if (SrcKeepSessionLog && !string.IsNullOrEmpty(SrcSessionLog))
            {
                // The log follows the base sentence with no space, as "...request.SOURCELOG: ",
                // then a newline and the log text.
                errorMessage = errorMessage + "SOURCELOG: " + Environment.NewLine + SrcSessionLog;
            }
            if (emailError != null)
            {
                emailError(
                    new WebException(
                        errorMessage, ex));
            }

            string configType = "FileMover";
            string direction = "OutboundBound";
            // These name and value pairs are used here only to build log text. @Data1 joins
            // EmailBody and the message with one space between them.
            var parameters = new List<Parameter>
            {
                new Parameter("@configType", SqlDbType.VarChar, configType, 15),
                new Parameter(
                    "@Direction", SqlDbType.VarChar, direction, 8),
                new Parameter("@Label1", SqlDbType.VarChar, "ERROR", 50),
                new Parameter(
                    "@Data1", SqlDbType.VarChar, this.EmailBody + " " + errorMessage, -1),
                new Parameter("@Success", SqlDbType.Bit, 0)
            };


            // Each parameter is rendered as "name = value", the pairs are joined with ", ", and
            // the result follows the "XExportPluginLog" prefix with no space.
            string logText = "XExportPluginLog" +
                             string.Join(", ", parameters.Select(parameter => parameter.parameterName + " = " + parameter.value).ToArray());
            _Log.Error(logText);
        }


        /// <summary>
        /// Public entry for bytes already in memory, sent under dstFilename.
        /// </summary>
        public void SendFileData(byte[] data, string dstFilename)
        {
            SendByteData(data, dstFilename);
        }

        /// <summary>
        /// Wraps the bytes in a MemoryStream for ExportFile, and null data is skipped. A failure is
        /// logged, reported through LogFTPError and rethrown.
        /// </summary>
        private void SendByteData(byte[] data, string filename)
        {
            if (data != null)
            {
                try
                {
                    _fileMover.ExportFile(filename, new MemoryStream(data));
                }
                catch (Exception ex)
                {
                    _Log.Error("SendByteData", ex);
                    LogFTPError(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Deletes one source file using the same path rules as the reads. The name is joined with
        /// SrcPath locally, passed with SrcPath to the FTP client, and sent over SFTP as one full
        /// path. The FTP and SFTP branches do nothing when their client is absent.
        /// </summary>
        public void DeleteSourceFile(string filename)
        {
            try
            {
                switch (Source)
                {
                    case FileTransportType.FileSystem:
                        File.Delete(Path.Combine(SrcPath, filename));
                        break;
                    case FileTransportType.FTP:
                        if (SrcFTP != null)
                        {
                            SrcFTP.DeleteFile(filename, SrcPath);
                        }
                        break;
                    case FileTransportType.SFTP:
                        if (SrcSFTP != null)
                        {
                            SrcSFTP.DeleteFile(GetFtpPath(SrcPath) + filename);
                        }
                        break;
                    case FileTransportType.HTTP:
                    default:
                        throw new Exception("Unsupported file source type");

                }
            }
            catch (Exception ex)
            {
                // For an SFTP source the session log is kept before LogFTPError, so it reaches the
                // report.
                if (Source == FileTransportType.SFTP && SrcKeepSessionLog)
                {
                    SrcSessionLog = SrcSFTP.SessionLog;
                }
                _Log.Error(KEY_DeleteSourceFile, ex);
                LogFTPError(ex);
                throw;
            }
        }

        /// <summary>
        /// Must run before ExportAll. It reads and checks every setting, opens the source client,
        /// then builds _fileMover and fills the destination backing fields. A missing or
        /// unparseable SourceType or DestinationType throws before any later setting is read.
        /// </summary>
        public void UpdateSettings()
        {
            string tempValue = null;
            var fileMoverSettingsTranslator = new FileMoverSettingsTranslator();

            string sourceValue = GetSetting(KEY_SourceType);
            if (!string.IsNullOrEmpty(sourceValue))
            {
                try
                {
                    // The parse ignores case, so "sftp" and "SFTP" give the same Source.
                    Source = (FileTransportType)Enum.Parse(typeof(FileTransportType), sourceValue, true);
                }
                catch (Exception ex)
                {
                    throw new Exception("Invalid value for SourceType setting: '" + sourceValue + "'.", ex);
                }
            }
            else
            {
                throw new Exception(GetMissingSettingMsg(KEY_SourceType));
            }

            string destinationValue = GetSetting(KEY_DestinationType);
            if (!string.IsNullOrEmpty(destinationValue))
            {
                try
                {
                    Destination = (FileTransportType)Enum.Parse(typeof(FileTransportType), destinationValue,
                                                                true);
                    Destination = EnumUtility.Parse<FileTransportType>(destinationValue);
                    fileMoverSettingsTranslator.Destination = Destination;
                }
                catch (Exception ex)
                {
                    throw new Exception("Invalid value for DestinationType setting: '" + destinationValue + "'.", ex);
                }
            }
            else
            {
                throw new Exception(GetMissingSettingMsg(KEY_DestinationType));
            }

            // A missing or empty pattern becomes "*", so every file in the source is listed.
            FilenamePattern = GetSetting(KEY_FilenamePattern);
            if (string.IsNullOrEmpty(FilenamePattern))
            {
                FilenamePattern = "*";
            }

            DeleteFile = GeneralUtility.ParseStringToBool(GetSetting(KEY_DeleteSourceFile), false, true);

            //Source Config Settings
            SrcUser = GetSetting(KEY_SrcUsername);
            SrcPass = GetSetting(KEY_SrcPassword);
            SrcPath = GetSetting(KEY_SrcPath);
            SrcHost = GetSetting(KEY_SrcHost);

            SrcTreatAsBinary = GeneralUtility.ParseStringToBool(GetSetting(KEY_SrcTreatAsBinary), false, false);

            #region Source Port

            // Numeric text is taken as it is, including 0 or negative numbers. Anything else falls
            // back to the default source port.
            tempValue = GetSetting(KEY_SrcPort);
            if (!string.IsNullOrEmpty(tempValue))
            {
                int intValue = -1;
                if (Int32.TryParse(tempValue, out intValue))
                {
                    SrcPort = intValue;
                }
                else
                {
                    // A source port that is missing or not a number falls back to the default
                    // port of the source: 22 for SFTP, 21 for FTP.
                    SrcPort = Source == FileTransportType.SFTP ? 22 : 21;
                }
            }
            else
            {
                SrcPort = Source == FileTransportType.SFTP ? 22 : 21;
            }

            #endregion Source Port

            #region SrcConnTimeout

            // A missing timeout becomes 5000. Text that does not parse leaves SrcConnTimeout at
            // its earlier value, which is 0 on a new instance. The idle timeout below follows the
            // same rule with 10000.
            tempValue = GetSetting(KEY_SrcConnectTimeout);
            if (!string.IsNullOrEmpty(tempValue))
            {
                int intValue = -1;
                if (Int32.TryParse(tempValue, out intValue))
                {
                    SrcConnTimeout = intValue;
                }
            }
            else
            {
                SrcConnTimeout = 5000;
            }

            #endregion SrcConnTimeout

            #region SrcIdleTimeout

            tempValue = GetSetting(KEY_SrcIdleTimeout);
            if (!string.IsNullOrEmpty(tempValue))
            {
                int intValue = -1;
                if (Int32.TryParse(tempValue, out intValue))
                {
                    SrcIdleTimeout = intValue;
                }
            }
            else
            {
                SrcIdleTimeout = 10000;
            }

            #endregion SrcIdleTimeout

            SrcFtpUseSSL = GeneralUtility.ParseStringToBool(GetSetting(KEY_SrcFtpUseSsl), false);

            //Destination Config Settings

            //FileSystem
            fileMoverSettingsTranslator.FSPath = GetSetting(KEY_DstFSPath);

            //FTP 
            fileMoverSettingsTranslator.FtpHost = GetSetting(KEY_DstFtpHost);
            fileMoverSettingsTranslator.FtpUser = GetSetting(KEY_DstFtpUsername);
            fileMoverSettingsTranslator.FtpPass = GetSetting(KEY_DstFtpPassword);
            fileMoverSettingsTranslator.FtpPath = GetSetting(KEY_DstFtpPath);
            // A non-empty destination FTP path gets a trailing slash, so "out" becomes "out/"; an
            // empty path stays empty.
            if (!string.IsNullOrEmpty(fileMoverSettingsTranslator.FtpPath) &&
                !fileMoverSettingsTranslator.FtpPath.EndsWith("/"))
            {
                fileMoverSettingsTranslator.FtpPath += "/";
            }
            fileMoverSettingsTranslator.FtpPort = GetSetting(KEY_DstFtpPort);
            if (string.IsNullOrEmpty(fileMoverSettingsTranslator.FtpPort))
            {
                fileMoverSettingsTranslator.FtpPort = ""; // use internal FTP default port
            }
            fileMoverSettingsTranslator.FtpUseSSL = GeneralUtility.ParseStringToBool(GetSetting(KEY_DstFtpUseSsl), false);

            //SFTP
            fileMoverSettingsTranslator.SftpHost = GetSetting(KEY_DstSftpHost);
            fileMoverSettingsTranslator.SftpUser = GetSetting(KEY_DstSftpUsername);
            fileMoverSettingsTranslator.SftpPass = GetSetting(KEY_DstSftpPassword);
            fileMoverSettingsTranslator.SftpPath = GetSetting(KEY_DstSftpPath);

            if (!string.IsNullOrEmpty(fileMoverSettingsTranslator.SftpPath) && !fileMoverSettingsTranslator.SftpPath.EndsWith("/"))
            {
                fileMoverSettingsTranslator.SftpPath += "/";
            }

            #region SFTP port

            // A missing SFTP port becomes 22. Non-numeric text leaves the translator's port as it
            // was.
            tempValue = GetSetting(KEY_DstSftpPort);
            if (!string.IsNullOrEmpty(tempValue))
            {
                int intValue = -1;
                if (Int32.TryParse(tempValue, out intValue))
                {
                    fileMoverSettingsTranslator.SftpPort = intValue;
                }
            }
            else
            {
                fileMoverSettingsTranslator.SftpPort = 22;
            }

            #endregion SFTP port

            #region DstSftpConnectTimeout

            tempValue = GetSetting(KEY_DstSftpConnectTimeout);
            if (!string.IsNullOrEmpty(tempValue))
            {
                int intValue = -1;
                if (Int32.TryParse(tempValue, out intValue))
                {
                    fileMoverSettingsTranslator.SftpConnTimeout = intValue;
                }
            }
            else
            {
                fileMoverSettingsTranslator.SftpConnTimeout = 5000;
            }

            #endregion DstSftpConnectTimeout

            #region DstSftpAllowOverWRite

            // Only a non-blank value changes SftpAllowOverwrite. "true" or "false" in any case
            // parses, any other text sets false, and a blank value keeps the translator's default.
            tempValue = GetSetting(KEY_DstSftpAllowOverwrite);
            if (!string.IsNullOrWhiteSpace(tempValue))
            {
                bool boolValue;
                if (bool.TryParse(tempValue, out boolValue))
                {
                    fileMoverSettingsTranslator.SftpAllowOverwrite = boolValue;
                }
                else
                {
                    fileMoverSettingsTranslator.SftpAllowOverwrite = false;
                }
            }

            #endregion

            #region IdleTimeout

            tempValue = GetSetting(KEY_DstSftpIdleTimeout);
            if (!string.IsNullOrEmpty(tempValue))
            {
                int intValue = -1;
                if (Int32.TryParse(tempValue, out intValue))
                {
                    fileMoverSettingsTranslator.SftpIdleTimeout = intValue;
                }
            }
            else
            {
                fileMoverSettingsTranslator.SftpIdleTimeout = 10000;
            }

            #endregion IdleTimeout

            //HTTP
            fileMoverSettingsTranslator.HttpUri = GetSetting(KEY_DstHttpUri);
            fileMoverSettingsTranslator.HttpContentType = GetSetting(KEY_DstHttpContentType);
            // Only null gets the form-urlencoded default; an empty string from the settings is
            // kept as it is.
            if (fileMoverSettingsTranslator.HttpContentType == null)
            {
                fileMoverSettingsTranslator.HttpContentType = "application/x-www-form-urlencoded";
            }

            // An HTTP destination needs a URI. The test checks the HTTP bits of Destination, so
            // any value whose bits include HTTP also needs one.
            if (((Destination & FileTransportType.HTTP) == FileTransportType.HTTP) &&
                string.IsNullOrWhiteSpace(fileMoverSettingsTranslator.HttpUri))
            {
                throw new Exception("HttpUri setting is invalid");
            }

            //Email Config
            EmailFrom = GetSetting(KEY_EmailFrom);
            EmailFromName = GetSetting(KEY_EmailFromName);
            EmailTo = GetSetting(KEY_EmailTo);
            // The ?? operator replaces only null, so an empty configured subject or body stays
            // empty.
            EmailSubject = GetSetting(KEY_EmailSubject) ?? "File Transfer failed";
            EmailBody = GetSetting(KEY_EmailBody) ?? "File transfer failed, error: ";


            fileMoverSettingsTranslator.SftpKeepSessionLog =
                GeneralUtility.ParseStringToBool(GetSetting(KEY_SFTPKeepSessionLog), false);
            fileMoverSettingsTranslator.SftpVerboseLogging =
                GeneralUtility.ParseStringToBool(GetSetting(KEY_SFTPVerboseLogging), false);

            // Work-around for Chilkat SSH bug
            fileMoverSettingsTranslator.SftpForceV3 = GeneralUtility.ParseStringToBool(GetSetting(KEY_SFTPForceV3), false);
            SrcKeepSessionLog = GeneralUtility.ParseStringToBool(GetSetting(KEY_SrcKeepSessionLog), false);
            SrcVerboseLogging = GeneralUtility.ParseStringToBool(GetSetting(KEY_SrcVerboseLogging), false);
            // Work-around for Chilkat SSH bug
            SrcForceV3 = GeneralUtility.ParseStringToBool(GetSetting(KEY_SrcForceV3), false);

            try
            {
                #region Validate Settings & Connect to source

                // These checks only log warnings and never stop setup.
                if (((Source & FileTransportType.FTP) == FileTransportType.FTP) ||
                    ((Source & FileTransportType.SFTP) == FileTransportType.SFTP))
                {
                    if (string.IsNullOrWhiteSpace(SrcHost))
                    {
                        _Log.Warn("SrcHost setting may be invalid");
                    }

                    if (string.IsNullOrWhiteSpace(SrcUser))
                    {
                        _Log.Warn("SrcUser setting may be invalid");
                    }

                    if (string.IsNullOrWhiteSpace(SrcPass))
                    {
                        _Log.Warn("SrcPass setting may be invalid");
                    }

                    // A port of 0 is possible only when the setting parsed to 0, since a missing
                    // or non-numeric port was already replaced by the source's default port.
                    if (SrcPort == 0)
                    {
                        _Log.Warn("SrcPort setting may be invalid");
                    }
                }

                switch (Source)
                {
                    case FileTransportType.FileSystem:
                        //Nothing to do
                        break;
                    case FileTransportType.FTP:
                        // The port is passed as text, and SSL follows the SourceFTPUseSSL setting.
                        SrcFTP = new FtpUtility(SrcHost, SrcUser, SrcPass, SrcPort.ToString()) {UseSSL = SrcFtpUseSSL};
                        break;
                    case FileTransportType.SFTP:
                        // This session can be replaced by GetFilenamesFromSFTP before it is used.
                        SrcSFTP = new SftpUtility(
                            SrcHost, SrcUser, SrcPass, SrcPort, SrcConnTimeout, SrcIdleTimeout, SrcKeepSessionLog,
                            SrcVerboseLogging, SrcForceV3);
                        break;
                    case FileTransportType.HTTP:
                    default:
                        throw new Exception("Unsupported file source type");

                }

                #endregion Validate Settings & Connect to source
            }
            catch (WebException webEx)
            {
                // A WebException here is only logged and reported. Setup goes on, and _fileMover
                // is still built.
                _Log.Error("UpdateSettings", webEx);
                LogFTPError(webEx);
            }
            catch (Exception ex)
            {
                // Every other error, including an HTTP source, is reported and rethrown, so
                // _fileMover is not built on that call.
                if (Source == FileTransportType.SFTP && fileMoverSettingsTranslator.SftpKeepSessionLog && SrcSFTP != null)
                {
                    fileMoverSettingsTranslator.SftpSessionLog = SrcSFTP.SessionLog;
                }

                _Log.Error("UpdateSettings", ex);
                LogFTPError(ex);
                throw;
            }

            // The exporters come from the translator's output, and later changes reach them
            // through the property setters.
            _fileMover = new FileMover(fileMoverSettingsTranslator.GetTranslation());

            //FTP
            _FSPath = fileMoverSettingsTranslator.FSPath;
            _FtpHost = fileMoverSettingsTranslator.FtpHost;
            _FtpPass = fileMoverSettingsTranslator.FtpPass;
            _FtpPort = fileMoverSettingsTranslator.FtpPort;
            _FtpUser = fileMoverSettingsTranslator.FtpUser;
            _FtpUseSSL = fileMoverSettingsTranslator.FtpUseSSL;

            _SftpConnTimeout = fileMoverSettingsTranslator.SftpConnTimeout;
            _SftpForceV3 = fileMoverSettingsTranslator.SftpForceV3;
            _SftpHost = fileMoverSettingsTranslator.SftpHost;
            _SftpIdleTimeout = fileMoverSettingsTranslator.SftpIdleTimeout;
            _SftpKeepSessionLog = fileMoverSettingsTranslator.SftpKeepSessionLog;
            _SftpPass = fileMoverSettingsTranslator.SftpPass;
            _SftpPath = fileMoverSettingsTranslator.SftpPath;
            _SftpPort = fileMoverSettingsTranslator.SftpPort;
            _SftpSessionLog = fileMoverSettingsTranslator.SftpSessionLog;
            _SftpUser = fileMoverSettingsTranslator.SftpUser;
            _SftpVerboseLogging = fileMoverSettingsTranslator.SftpVerboseLogging;


            //HTTP
            _HttpUri = fileMoverSettingsTranslator.HttpUri;
        }

        /// <summary>
        /// Runs one full pass and always returns null.
        /// </summary>
        public string ExportAll()
        {
            Process();

            return null;
        }

        /// <summary>
        /// Closes only the SFTP source session and leaves _fileMover and the FTP client as they
        /// are. Process calls this itself at the end of a successful pass.
        /// </summary>
        public void Dispose()
        {
            if (SrcSFTP != null)
            {
                SrcSFTP.Dispose();
            }
        }
    }
}
