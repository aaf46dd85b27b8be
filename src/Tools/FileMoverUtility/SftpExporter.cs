/*
 * Copies a settings map into connection fields, then uploads each exported stream to one remote
 * path. ExportFile reads the fields that UpdateSettings fills, so the settings must be applied
 * first. Each ExportFile call builds its own SftpUtility and disposes it once the upload returns.
 * Missing text settings stay null and are passed on as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LordeVan.Utilities.General;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    /// <summary>
    /// Uploads each file to an SFTP server as path/file name, over its own session.
    /// Settings: address (the host), port (22), username, password, path, timeout (connect ms, 5000),
    /// verboselogging, ForceV3, canoverwrite (false: an existing remote file is an error). The idle
    /// timeout (10000 ms) and KeepSessionLog are set as members only.
    /// </summary>
    internal class SftpExporter : iFileMoverExporter
    {
        public string host { get; set; }
        public string user { get; set; }
        public string password { get; set; }
        public string path { get; set; }
        public int port { get; set; }
        public int connectTimeout { get; set; }
        public int idleTimeout { get; set; }
        public bool KeepSessionLog { get; set; }
        public bool VerboseLogging { get; set; }
        public bool ForceV3 { get; set; }
        public bool canOverwrite { get; set; }

        public override void UpdateSettings(Dictionary<string, string> settings)
        {
            // The case-insensitive copy lets keys such as "Address" or "PORT" match the lower-case
            // lookups below. Two keys that differ only in case make this constructor throw
            // ArgumentException.
            Dictionary<string, string> s = new Dictionary<string, string>(settings, StringComparer.OrdinalIgnoreCase);
            string value;
            // Every field set here is reassigned on each call, so a setting left out of a later
            // call goes back to null or its default instead of keeping its earlier value.
            this.host = s.TryGetValue("address", out value) ? value : null;
            this.user = s.TryGetValue("username", out value) ? value : null;
            this.password = s.TryGetValue("password", out value) ? value : null;
            this.path = s.TryGetValue("path", out value) ? value : null;
            this.port = GetInt(s, "port", 22);
            this.connectTimeout = GetInt(s, "timeout", 5000);
            this.idleTimeout = 10000;
            // A missing flag is false without calling the parser; a present flag is whatever
            // ParseStringToBool makes of it.
            this.VerboseLogging = s.TryGetValue("verboselogging", out value) && GeneralUtility.ParseStringToBool(value);
            this.ForceV3 = s.TryGetValue("forcev3", out value) && GeneralUtility.ParseStringToBool(value);
            this.canOverwrite = s.TryGetValue("canoverwrite", out value) && GeneralUtility.ParseStringToBool(value);
        }

        public override void ExportFile(string filename, MemoryStream data)
        {
            using (SftpUtility sftp = new SftpUtility(this.host, this.user, this.password, this.port, this.connectTimeout,
                                                      this.idleTimeout, this.KeepSessionLog, this.VerboseLogging, this.ForceV3))
            {
                sftp.UploadFile(data, SftpUtility.CombineRemote(this.path, filename), this.canOverwrite);
            }
        }

        private static int GetInt(Dictionary<string, string> settings, string key, int defaultValue)
        {
            string value;
            int number;
            // Only a present value that int.TryParse accepts is used. For example, "2222" gives
            // 2222, while "abc", "" or a number beyond int range gives defaultValue.
            return settings.TryGetValue(key, out value) && int.TryParse(value, out number) ? number : defaultValue;
        }
    }
}
