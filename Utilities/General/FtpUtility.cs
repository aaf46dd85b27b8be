/*
 * Wraps FtpWebRequest to upload, list, download and delete files. Every public operation builds a
 * fresh request through CreateRequest, which combines the server address, optional port, remote
 * path and file name into one URI and applies the stored credentials, passive mode and SSL flag.
 * Text is converted with UTF-8 without a byte order mark in both directions, and all transfers use
 * binary mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace LordeVan.Utilities.General
{
    /// <summary>
    /// Sends, lists, fetches and deletes files on an FTP server. FTPServerAddress is a host name,
    /// "host:port" or an ftp:// address; the port given to the constructor is used when the address
    /// names none.
    /// </summary>
    public class FtpUtility
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(FtpUtility));

        /// <summary>
        /// The shorter overloads pass no port and turn passive mode on; none of the constructors
        /// sets UseSSL, so it stays false until assigned.
        /// </summary>
        public FtpUtility()
            : this(null, null, null, null, true)
        { }

        public FtpUtility(String strAddress, String strUsername, String strPassword)
            : this(strAddress, strUsername, strPassword, null, true)
        { }

        public FtpUtility(String strAddress, String strUsername, String strPassword, bool blUsePassive)
            : this(strAddress, strUsername, strPassword, null, blUsePassive)
        { }

        public FtpUtility(String strAddress, String strUsername, String strPassword, String strFTPPort)
            : this(strAddress, strUsername, strPassword, strFTPPort, true)
        { }

        public FtpUtility(String strAddress, String strUsername, String strPassword, String strFTPPort, bool blUsePassive)
        {
            FTPServerAddress = strAddress;
            Username = strUsername;
            Password = strPassword;
            FTPPort = strFTPPort;
            UsePassive = blUsePassive;
        }

        public string FTPServerAddress { get; set; }

        /// <summary>
        /// Text that is used only when it parses as a positive number and the address names no port
        /// of its own.
        /// </summary>
        public string FTPPort { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool UsePassive { get; set; }

        public bool UseSSL { get; set; }

        public void UploadString(string strData, string strRemoteFile, string strRemotePath)
        {
            // Null text uploads an empty file, and no byte order mark is written.
            UploadBytes(new UTF8Encoding(false).GetBytes(strData ?? ""), strRemoteFile, strRemotePath);
        }

        public void UploadFile(string strLocalFile, string strRemotePath)
        {
            UploadBytes(File.ReadAllBytes(strLocalFile), Path.GetFileName(strLocalFile), strRemotePath);
        }

        public void UploadBytes(byte[] data, string strRemoteFile, string strRemotePath)
        {
            FtpWebRequest request = CreateRequest(strRemotePath, strRemoteFile, WebRequestMethods.Ftp.UploadFile);
            request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            {
                _log.Info(string.Format("Uploaded {0} to {1}: {2}", strRemoteFile, request.RequestUri, response.StatusDescription));
            }
        }

        /// <summary>
        /// Returns the names of the files in strRemotePath that match strPattern (* and ? wildcards).
        /// </summary>
        public string[] GetFiles(string strPattern, string strRemotePath)
        {
            // Turns the wildcard into an anchored, case-ignoring regex, so *.csv becomes ^.*\.csv$
            // and a null pattern matches every name.
            Regex pattern = new Regex("^" + Regex.Escape(strPattern ?? "*").Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
            List<string> names = new List<string>();
            FtpWebRequest request = CreateRequest(strRemotePath, "", WebRequestMethods.Ftp.ListDirectory);
            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Path.GetFileName drops any directory prefix a server puts before names in
                    // its listing; blank lines give empty names and are skipped.
                    string name = Path.GetFileName(line.Trim());
                    if (name.Length > 0 && pattern.IsMatch(name))
                    {
                        names.Add(name);
                    }
                }
            }
            return names.ToArray();
        }

        public string DownloadFileToString(string strRemoteFile, string strRemotePath, bool blnDeleteAfterDownload)
        {
            // Decodes as UTF-8 without checking for a byte order mark, so a leading mark stays in
            // the text as a character.
            return new UTF8Encoding(false).GetString(DownloadFileToBytes(strRemoteFile, strRemotePath, blnDeleteAfterDownload));
        }

        public byte[] DownloadFileToBytes(string strRemoteFile, string strRemotePath, bool blnDeleteAfterDownload)
        {
            FtpWebRequest request = CreateRequest(strRemotePath, strRemoteFile, WebRequestMethods.Ftp.DownloadFile);
            byte[] data;
            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            using (MemoryStream memory = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(memory);
                data = memory.ToArray();
            }
            // Deletion runs only after the whole file is read and the response is closed; if the
            // delete throws, the downloaded bytes are not returned.
            if (blnDeleteAfterDownload)
            {
                DeleteFile(strRemoteFile, strRemotePath);
            }
            return data;
        }

        public void DeleteFile(string strRemoteFile, string strRemotePath)
        {
            FtpWebRequest request = CreateRequest(strRemotePath, strRemoteFile, WebRequestMethods.Ftp.DeleteFile);
            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            {
                _log.Info(string.Format("Deleted {0}: {1}", request.RequestUri, response.StatusDescription));
            }
        }

        private FtpWebRequest CreateRequest(string strRemotePath, string strRemoteFile, string method)
        {
            UriBuilder server = new UriBuilder(FTPServerAddress.Contains("://") ? FTPServerAddress : "ftp://" + FTPServerAddress);
            int port;
            if (server.Uri.IsDefaultPort && int.TryParse(FTPPort, out port) && port > 0)
            {
                server.Port = port;
            }
            // Joins the address path, remote path and file name with single slashes and drops
            // empty parts: address path /, remote path /in/ and file a.txt give in/a.txt.
            string[] parts = new[] { server.Path, strRemotePath, strRemoteFile }.Select(p => (p ?? "").Trim('/')).Where(p => p.Length > 0).ToArray();
            // A directory listing gets a trailing slash so the URI names the directory itself, for
            // example in/.
            server.Path = string.Join("/", parts) + (method == WebRequestMethods.Ftp.ListDirectory && parts.Length > 0 ? "/" : "");

            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(server.Uri);
            request.Method = method;
            // Credentials are attached to each request afresh, so a changed Username or Password
            // takes effect on the next call.
            request.Credentials = new NetworkCredential(Username, Password);
            request.UsePassive = UsePassive;
            request.EnableSsl = UseSSL;
            // Binary mode transfers the bytes unchanged, with no line-ending conversion.
            request.UseBinary = true;
            return request;
        }
    }
}
