/*
 * Turns typed destination properties into the flat filemover_ key/value settings that FileMover
 * reads. GetTranslation checks each transport flag set in Destination and has the matching helper
 * add one settings group under a fixed exporter name. A Destination holding both FTP and SFTP
 * therefore yields two groups, and later two exporters. Every helper builds its keys through
 * formatSettingString.
 */
using System;
using System.Collections.Generic;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    /// <summary>
    /// This is a settings bridge class for task definition settings that have been update in x stream more than
    /// one time where previoulsy the task definition would have to be updated as new enhancements were completed.
    /// Will translate the task attributes into a module for the fles mover plugin. 
    /// </summary>
    class FileMoverSettingsTranslator
    {
        // exporter names for legacy settings
        public const string FTP_EXPORTER_NAME = "Legacy-FTP";
        /// <summary>
        /// These names must stay free of underscores, because FileMover splits each key on '_' and
        /// takes the second part as the group name.
        /// </summary>
        public const string FILESYSTEM_EXPORTER_NAME = "Legacy-filesystem";
        public const string SFTP_EXPORTER_NAME = "Legacy-SFTP";
        public const string HTTP_EXPORTER_NAME = "Legacy-HTTP";

        public FileTransportType Destination { get; set; }

        public string FSPath { get; set; }

        public string FtpHost { get; set; }
        public string FtpUser { get; set; }
        public string FtpPass { get; set; }
        public string FtpPath { get; set; }
        public string FtpPort { get; set; }
        public bool FtpUseSSL { get; set; }

        public string SftpHost { get; set; }
        public string SftpUser { get; set; }
        public string SftpPass { get; set; }
        public string SftpPath { get; set; }
        /// <summary>
        /// Ints and bools are written with ToString, so an unset SftpPort gives "0" and a bool
        /// gives "True" or "False".
        /// </summary>
        public int SftpPort { get; set; }
        public int SftpConnTimeout { get; set; }
        public int SftpIdleTimeout { get; set; }
        public bool SftpAllowOverwrite { get; set; }
        public bool SftpKeepSessionLog { get; set; }
        public bool SftpVerboseLogging { get; set; }
        public string SftpSessionLog { get; set; }
        public bool SftpForceV3 { get; set; }

        public string HttpUri { get; set; }
        public string HttpContentType { get; set; }

        public Dictionary<string, string> GetTranslation()
        {
            Dictionary<string, string> setting = new Dictionary<string, string>();

            // Each helper adds to and returns the same dictionary. The four groups use different
            // exporter names, so their keys cannot collide within one call.
            if ((this.Destination & FileTransportType.FTP) == FileTransportType.FTP)
            { setting = getFTP(setting); }

            if ((this.Destination & FileTransportType.FileSystem) == FileTransportType.FileSystem)
            { setting = getFilesystem(setting); }

            if ((this.Destination & FileTransportType.SFTP) == FileTransportType.SFTP)
            { setting = getSFTP(setting); }

            if ((this.Destination & FileTransportType.HTTP) == FileTransportType.HTTP)
            { setting = getHttp(setting); }

            return setting;
        }

        private Dictionary<string, string> getFTP(Dictionary<string, string> settings)
        {
            Func<string, string> formatKey = s =>
            {
                return formatSettingString(FTP_EXPORTER_NAME, s);
            };

            // This adds filemover_Legacy-FTP_type with the value ftp. FileMover keeps the key
            // because it starts with filemover_, splits it into three parts, files type under
            // group Legacy-FTP, and its factory maps ftp to FtpExporter.
            settings.Add(formatKey("type"), "ftp");
            settings.Add(formatKey("address"), FtpHost);
            settings.Add(formatKey("username"), FtpUser);
            settings.Add(formatKey("password"), FtpPass);
            settings.Add(formatKey("port"), FtpPort);
            // The remote path goes under remoteaddress here, while the SFTP group uses path.
            settings.Add(formatKey("remoteaddress"), FtpPath);
            settings.Add(formatKey("usessl"), FtpUseSSL.ToString());

            return settings;
        }

        private Dictionary<string, string> getFilesystem(Dictionary<string, string> settings)
        {
            Func<string, string> formatKey = s =>
            {
                return formatSettingString(FILESYSTEM_EXPORTER_NAME, s);
            };

            settings.Add(formatKey("type"), "filesystem");
            settings.Add(formatKey("filepath"), FSPath);

            return settings;
        }

        private Dictionary<string, string> getSFTP(Dictionary<string, string> settings)
        {
            Func<string, string> formatKey = s =>
            {
                return formatSettingString(SFTP_EXPORTER_NAME, s);
            };

            settings.Add(formatKey("type"), "sftp");
            settings.Add(formatKey("address"), SftpHost);
            settings.Add(formatKey("username"), SftpUser);
            settings.Add(formatKey("password"), SftpPass);
            settings.Add(formatKey("port"), SftpPort.ToString());
            settings.Add(formatKey("path"), SftpPath);
            // SftpConnTimeout is written under the plain key timeout.
            settings.Add(formatKey("timeout"), SftpConnTimeout.ToString());
            settings.Add(formatKey("verboselogging"), SftpVerboseLogging.ToString());
            // ForceV3 keeps its capitals in the key. FileMover stores the setting name exactly as
            // split, so the SFTP exporter sees ForceV3.
            settings.Add(formatKey("ForceV3"), SftpForceV3.ToString());
            settings.Add(formatKey("canoverwrite"), SftpAllowOverwrite.ToString());

            return settings;
        }

        private Dictionary<string, string> getHttp(Dictionary<string, string> settings)
        {
            Func<string, string> formatKey = s =>
            {
                return formatSettingString(HTTP_EXPORTER_NAME, s);
            };

            settings.Add(formatKey("type"), "http");
            settings.Add(formatKey("url"), HttpUri);
            // The hyphen in content-type is left intact by FileMover's underscore split.
            settings.Add(formatKey("content-type"), HttpContentType);

            return settings;
        }

        private string formatSettingString(string filemoverkey, string settingkey)
        {
            // The prefix is lowercase filemover, which matches FileMover's default prefix check. A
            // FileMover built with another exporter name ignores these keys.
            return string.Format("filemover_{0}_{1}", filemoverkey, settingkey);
        }
    }
}
