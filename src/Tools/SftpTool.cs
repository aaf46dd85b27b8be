using log4net;

namespace LordeVan.XStream.Library.Tools
{
    /// <summary>
    /// Handles downloading files using SFTP.
    /// </summary>
    public class SftpTool : Tool, IBatchContact
    {
        #region Support Fields
        /// <summary>
        /// The host name of the SFTP server.
        /// </summary>
        public const string KEY_HostName = "HostName";
        /// <summary>
        /// The username for the SFTP server.
        /// </summary>
        public const string KEY_Username = "Username";
        /// <summary>
        /// The password for the SFTP server.
        /// </summary>
        public const string KEY_Password = "Password";
        /// <summary>
        /// The server port for the SFTP server.
        /// </summary>
        public const string KEY_Port = "Port";
        /// <summary>
        /// The file name pattern to use when downloading. Supported wildcards are "*" and "?".
        /// </summary>
        public const string KEY_FilenamePattern = "FilenamePattern";
        /// <summary>
        /// The connect timeout in milliseconds. Only applicable when connecting is specified before downloading.
        /// </summary>
        public const string KEY_ConnectTimeoutMs = "ConnectTimeoutMs";
        /// <summary>
        /// The idle timeout in milliseconds. Only applicable when connecting is specified before downloading.
        /// </summary>
        public const string KEY_IdleTimeoutMs = "IdleTimeoutMs";
        /// <summary>
        /// The local directory to download the file.  Must include a trailing slash.
        /// </summary>
        public const string KEY_LocalDirectory = "LocalDirectory";
        /// <summary>
        /// The remote directory to download the file.  Must include a trailing slash.
        /// </summary>
        public const string KEY_RemoteDirectory = "RemoteDirectory";
        #endregion

        #region Setup
        /// <summary>
        /// The host name of the SFTP server.
        /// </summary>
        public string HostName { get; set; }
        /// <summary>
        /// The username for the SFTP server.
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// The password for the SFTP server.
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// The server port for the SFTP server.
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// The file name pattern to use when downloading. Supported wildcards are "*" and "?".
        /// </summary>
        public string FilenamePattern { get; set; }
        /// <summary>
        /// The connect timeout in milliseconds. Only applicable when connecting is specified before downloading.
        /// </summary>
        public int ConnectTimeoutMs { get; set; }
        /// <summary>
        /// The idle timeout in milliseconds. Only applicable when connecting is specified before downloading.
        /// </summary>
        public int IdleTimeoutMs { get; set; }
        /// <summary>
        /// The local directory to download the file.  Must include a trailing slash.
        /// </summary>
        public string LocalDirectory { get; set; }
        /// <summary>
        /// The remote directory to download the file.  Must include a trailing slash.
        /// </summary>
        public string RemoteDirectory { get; set; }

        /// <summary>
        /// Updates settings prior to executing the task.
        /// </summary>
        public void UpdateSettings()
        {
            // None of the connection settings is required; a missing host or user is only detected
            // when the client tries to connect.
            if (this.SettingExists(SftpTool.KEY_HostName))
            {
                this.HostName = this.Configuration.Settings[SftpTool.KEY_HostName];
            }
            if (this.SettingExists(SftpTool.KEY_Username))
            {
                this.Username = this.Configuration.Settings[SftpTool.KEY_Username];
            }
            if (this.SettingExists(SftpTool.KEY_Password))
            {
                this.Password = this.Configuration.Settings[SftpTool.KEY_Password];
            }
            if (this.SettingExists(SftpTool.KEY_Port))
            {
                int port;
                // The port is 22 when the setting does not parse, as when the key is absent.
                if (int.TryParse(this.Configuration.Settings[SftpTool.KEY_Port], out port))
                {
                    this.Port = port;
                }
                else
                {
                    this.Port = 22;
                }
            }
            else
            {
                this.Port = 22;
            }
            if (this.SettingExists(SftpTool.KEY_FilenamePattern))
            {
                this.FilenamePattern = this.Configuration.Settings[SftpTool.KEY_FilenamePattern];
            }
            else
            {
                // If no pattern is set, every file name matches.
                this.FilenamePattern = "*";
            }
            if (this.SettingExists(SftpTool.KEY_ConnectTimeoutMs))
            {
                int connect;
                // In the same way, 5000 applies only to a value that is present but does not
                // parse.
                if (int.TryParse(this.Configuration.Settings[SftpTool.KEY_ConnectTimeoutMs], out connect))
                {
                    this.ConnectTimeoutMs = connect;
                }
                else
                {
                    this.ConnectTimeoutMs = 5000;
                }
            }
            if (this.SettingExists(SftpTool.KEY_IdleTimeoutMs))
            {
                int idle;
                // An idle value that is present but does not parse falls back to 10000 ms; a
                // missing key leaves 0.
                if (int.TryParse(this.Configuration.Settings[SftpTool.KEY_IdleTimeoutMs], out idle))
                {
                    this.IdleTimeoutMs = idle;
                }
                else
                {
                    this.IdleTimeoutMs = 10000;
                }
            }
            if (this.SettingExists(SftpTool.KEY_LocalDirectory))
            {
                this.LocalDirectory = this.Configuration.Settings[SftpTool.KEY_LocalDirectory];
            }
            if (this.SettingExists(SftpTool.KEY_RemoteDirectory))
            {
                this.RemoteDirectory = this.Configuration.Settings[SftpTool.KEY_RemoteDirectory];
            }
            else
            {
                // With no remote directory set, the download starts from the current directory of
                // the session.
                this.RemoteDirectory = "."; // default to current directory
            }

        }
        #endregion

        #region Execution
        /// <summary>
        /// Executes the task.
        /// </summary>
        /// <returns>Error message, if any.</returns>
        public string ExportAll()
        {
            // Set when the client does not connect; a failed download surfaces as an exception.
            string message = null;
            
            using (LordeVan.Utilities.General.SftpUtility sftpClient = new LordeVan.Utilities.General.SftpUtility(this.HostName, this.Username, this.Password, this.Port, this.ConnectTimeoutMs, this.IdleTimeoutMs))
            {
                if (sftpClient.Initialized)
                {
                    sftpClient.DownloadFiles(this.RemoteDirectory, this.FilenamePattern, this.LocalDirectory);
                }
                else
                {
                    message = string.Format("SFTP connect to {0}:{1} failed; nothing was downloaded.", this.HostName, this.Port);
                }
            }


            return message;
        }
        #endregion
    }
}
