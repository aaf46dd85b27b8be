/*
 * Sends each exported file as the body of an HTTP POST; UpdateSettings must run before ExportFile.
 * For multipart types, ExportFile wraps the bytes in a one-part form with a fresh boundary and
 * rewrites the content type to name that boundary. The reply's body is never read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    /// <summary>
    /// POSTs each file to a URL. With a multipart/form-data content type the file goes as the form
    /// field "file" with its name; with any other type the body is the file itself. A reply other than
    /// 2xx throws WebException.
    /// Settings: url, content-type (default application/x-www-form-urlencoded).
    /// </summary>
    internal class HttpExporter : iFileMoverExporter
    {
        public string url { get; set; }
        public string contentType { get; set; }

        public override void UpdateSettings(Dictionary<string, string> settings)
        {
            Dictionary<string, string> s = new Dictionary<string, string>(settings, StringComparer.OrdinalIgnoreCase);
            string value;
            this.url = s.TryGetValue("url", out value) ? value : null;
            // A missing content-type key or a null value falls back to the default, so contentType
            // is not null after UpdateSettings; an empty string is kept.
            this.contentType = s.TryGetValue("content-type", out value) && value != null ? value : "application/x-www-form-urlencoded";
        }

        public override void ExportFile(string filename, MemoryStream data)
        {
            // ToArray takes all the bytes whatever the stream's position, so a stream already read
            // to its end still sends its content.
            byte[] body = data.ToArray();
            string type = this.contentType;
            if (type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                // A new GUID per file makes the boundary unlikely to occur in the file's bytes,
                // e.g. "----XStreamFileMover" followed by 32 hex digits.
                string boundary = "----XStreamFileMover" + Guid.NewGuid().ToString("N");
                byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" +
                                                     filename + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                using (MemoryStream form = new MemoryStream())
                {
                    form.Write(head, 0, head.Length);
                    form.Write(body, 0, body.Length);
                    form.Write(tail, 0, tail.Length);
                    body = form.ToArray();
                }
                // Any parameters in the configured multipart type are replaced by the boundary the
                // body actually uses.
                type = "multipart/form-data; boundary=" + boundary;
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.url);
            request.Method = "POST";
            request.ContentType = type;
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            // GetResponse is called so that a non-2xx status throws, and the response is disposed
            // at once to release the connection.
            using (request.GetResponse())
            {
            }
        }
    }
}
