using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Renci.SshNet;

namespace LordeVan.Utilities.General
{
    /// <summary>
    /// One SFTP session (SSH.NET), opened by the constructor with password or keyboard-interactive
    /// login. A failed connect does not throw: Initialized stays false, the error is logged, and every
    /// file operation then throws with that error.
    /// </summary>
    public class SftpUtility : IDisposable
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(SftpUtility));

        private readonly SftpClient _client;
        private readonly string _server;
        private readonly bool _keepSessionLog;
        private readonly bool _verboseLogging;
        private readonly StringBuilder _sessionLog = new StringBuilder();
        private string _connectError;

        public SftpUtility(string host, string username, string password, int port, int connectTimeoutMs, int idleTimeoutMs)
            : this(host, username, password, port, connectTimeoutMs, idleTimeoutMs, false, false, false)
        { }

        /// <summary>
        /// Timeouts of 0 or less keep SSH.NET's defaults. forceV3 is accepted for compatibility: SSH.NET
        /// always speaks SFTP version 3.
        /// </summary>
        public SftpUtility(string host, string username, string password, int port, int connectTimeout, int idleTimeout,
                           bool keepSessionLog, bool verboseLogging, bool forceV3)
        {
            _keepSessionLog = keepSessionLog;
            _verboseLogging = verboseLogging;
            _server = string.Format("{0}:{1}", host, port);
            try
            {
                KeyboardInteractiveAuthenticationMethod keyboard = new KeyboardInteractiveAuthenticationMethod(username);
                keyboard.AuthenticationPrompt += (sender, e) =>
                {
                    foreach (var prompt in e.Prompts)
                    {
                        prompt.Response = password;
                    }
                };
                ConnectionInfo info = new ConnectionInfo(host, port, username,
                                                         new PasswordAuthenticationMethod(username, password ?? ""), keyboard);
                if (connectTimeout > 0)
                {
                    info.Timeout = TimeSpan.FromMilliseconds(connectTimeout);
                }
                _client = new SftpClient(info);
                if (idleTimeout > 0)
                {
                    _client.OperationTimeout = TimeSpan.FromMilliseconds(idleTimeout);
                }
                Trace("Connecting to " + _server + " as " + username, false);
                _client.Connect();
                Initialized = true;
                Trace("Connected; working directory " + _client.WorkingDirectory, true);
            }
            catch (Exception ex)
            {
                _connectError = ex.Message;
                Trace("Connect to " + _server + " failed: " + ex.Message, false);
                _log.Error("SFTP connect to " + _server + " failed", ex);
            }
        }

        /// <summary>
        /// True when the session is connected and logged in.
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// The session's steps and errors, when the session log is kept; empty otherwise.
        /// </summary>
        public string SessionLog
        {
            get { return _sessionLog.ToString(); }
        }

        /// <summary>
        /// Names of the regular files in path whose names match pattern ("*" and "?", case ignored).
        /// </summary>
        public string[] GetMatchingFilenames(string path, string pattern)
        {
            EnsureInitialized();
            Regex match = WildcardToRegex(pattern);
            string dir = string.IsNullOrEmpty(path) ? "." : path;
            Trace("Listing " + dir + " for " + pattern, true);
            string[] names = _client.ListDirectory(dir)
                                    .Where(f => f.IsRegularFile && match.IsMatch(f.Name))
                                    .Select(f => f.Name)
                                    .ToArray();
            Trace(names.Length + " file(s) match " + pattern + " in " + dir, false);
            return names;
        }

        /// <summary>
        /// Reads a remote file as text: a byte order mark picks the encoding, otherwise UTF-8.
        /// </summary>
        public string DownloadFileToString(string remotePath)
        {
            using (StreamReader reader = new StreamReader(new MemoryStream(DownloadFileToBytes(remotePath)), Encoding.UTF8, true))
            {
                return reader.ReadToEnd();
            }
        }

        public byte[] DownloadFileToBytes(string remotePath)
        {
            EnsureInitialized();
            Trace("Reading " + remotePath, true);
            using (MemoryStream data = new MemoryStream())
            {
                _client.DownloadFile(remotePath, data);
                Trace("Read " + remotePath + " (" + data.Length + " bytes)", false);
                return data.ToArray();
            }
        }

        /// <summary>
        /// Downloads every file of remoteDirectory matching pattern into localDirectory, replacing
        /// local files of the same name.
        /// </summary>
        public void DownloadFiles(string remoteDirectory, string pattern, string localDirectory)
        {
            foreach (string name in GetMatchingFilenames(remoteDirectory, pattern))
            {
                string localFile = Path.Combine(localDirectory ?? "", name);
                using (FileStream file = File.Create(localFile))
                {
                    _client.DownloadFile(CombineRemote(remoteDirectory, name), file);
                }
                Trace("Downloaded " + name + " to " + localFile, false);
            }
        }

        /// <summary>
        /// Writes data from its current position to remotePath; an existing file is replaced only
        /// when canOverwrite is set, otherwise it throws IOException.
        /// </summary>
        public void UploadFile(Stream data, string remotePath, bool canOverwrite)
        {
            EnsureInitialized();
            if (!canOverwrite && _client.Exists(remotePath))
            {
                throw new IOException("SFTP file " + remotePath + " on " + _server + " already exists and may not be overwritten.");
            }
            _client.UploadFile(data, remotePath, true);
            Trace("Wrote " + remotePath, false);
        }

        public void DeleteFile(string remotePath)
        {
            EnsureInitialized();
            _client.DeleteFile(remotePath);
            Trace("Deleted " + remotePath, false);
        }

        public void Dispose()
        {
            if (_client != null)
            {
                if (_client.IsConnected)
                {
                    _client.Disconnect();
                    Trace("Disconnected from " + _server, true);
                }
                _client.Dispose();
            }
            Initialized = false;
        }

        private void EnsureInitialized()
        {
            if (!Initialized)
            {
                throw new InvalidOperationException("SFTP session to " + _server + " is not open: " + (_connectError ?? "disposed"));
            }
        }

        /// <summary>
        /// The remote path of name in directory, joined with one "/"; name alone when there is no directory.
        /// </summary>
        public static string CombineRemote(string directory, string name)
        {
            return string.IsNullOrEmpty(directory) ? name : directory.TrimEnd('/') + "/" + name;
        }

        /// <summary>
        /// A regex for a file name pattern with * and ? wildcards, case ignored; empty or null matches every name.
        /// </summary>
        public static Regex WildcardToRegex(string pattern)
        {
            string expression = Regex.Escape(string.IsNullOrEmpty(pattern) ? "*" : pattern)
                                     .Replace(@"\*", ".*").Replace(@"\?", ".");
            return new Regex("^" + expression + "$", RegexOptions.IgnoreCase);
        }

        private void Trace(string text, bool verbose)
        {
            if (verbose && !_verboseLogging)
            {
                return;
            }
            _log.Debug(text);
            if (_keepSessionLog)
            {
                _sessionLog.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text);
            }
        }
    }
}
