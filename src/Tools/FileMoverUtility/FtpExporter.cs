/*
 * Uploads each exported file over FTP through FtpUtility, using the settings read by
 * UpdateSettings, which must run before ExportFile. Setting names are matched ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    /// <summary>
    /// Uploads each file to an FTP server.
    /// Settings: address (the host), port (empty or missing for the FTP default), username, password,
    /// remoteaddress (the remote folder), usessl.
    /// </summary>
    internal class FtpExporter : iFileMoverExporter
    {
        public string remoteAddress { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string remoteFilePath { get; set; }
        public int port { get; set; }
        public bool boolUseSSL { get; set; }

        public override void UpdateSettings(Dictionary<string, string> settings)
        {
            // Copying into a case-insensitive dictionary lets "Address" or "USESSL" match. If two
            // keys differ only in case, this constructor throws ArgumentException.
            Dictionary<string, string> s = new Dictionary<string, string>(settings, StringComparer.OrdinalIgnoreCase);
            string value;
            this.remoteAddress = s.TryGetValue("address", out value) ? value : null;
            this.username = s.TryGetValue("username", out value) ? value : null;
            this.password = s.TryGetValue("password", out value) ? value : null;
            this.remoteFilePath = s.TryGetValue("remoteaddress", out value) ? value : null;
            int number;
            // A missing, empty or non-numeric port becomes 0: "abc" gives 0 and "21" gives 21.
            this.port = s.TryGetValue("port", out value) && int.TryParse(value, out number) ? number : 0;
            this.boolUseSSL = s.TryGetValue("usessl", out value) && LordeVan.Utilities.General.GeneralUtility.ParseStringToBool(value);
        }

        public override void ExportFile(string filename, MemoryStream data)
        {
            // A port of 0 is passed as null rather than "0"; a positive port goes as text.
            LordeVan.Utilities.General.FtpUtility ftp = new LordeVan.Utilities.General.FtpUtility(
                this.remoteAddress, this.username, this.password, this.port > 0 ? this.port.ToString() : null) { UseSSL = this.boolUseSSL };
            // ToArray copies all the bytes whatever the stream's current position.
            ftp.UploadBytes(data.ToArray(), filename, this.remoteFilePath);
        }
    }
}
