/*
 * Sends a POST body, optionally with a SOAPAction header and Basic authorization, and returns the
 * reply text. The reply is decoded in the character set it declares. SendHttp builds and writes
 * the request, then passes either the success reply or the reply carried by a WebException to
 * ReadBody. An error status therefore becomes an HttpResponseException holding the server's text,
 * or the status line when that text is empty.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using LordeVan.Utilities.General.Exceptions;

namespace LordeVan.Utilities.General.Utilities
{
    /// <summary>
    /// Sends data over HTTP(S).
    /// </summary>
    public static class HttpUtility
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(HttpUtility));

        /// <summary>
        /// POSTs data (UTF-8) to url with the given content type, a SOAPAction header when soapAction is set and
        /// Basic credentials when username is set. Returns the answer's body. An answer with an error status
        /// throws HttpResponseException holding that answer; no answer at all throws the WebException.
        /// </summary>
        public static string SendHttp(string data, string url, string contentType, string soapAction, string username, string password)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            if (!string.IsNullOrEmpty(contentType))
            {
                request.ContentType = contentType;
            }
            if (!string.IsNullOrEmpty(soapAction))
            {
                request.Headers.Add("SOAPAction", soapAction);
            }
            if (!string.IsNullOrEmpty(username))
            {
                // Both the credential and an explicit Authorization header are set, so Basic
                // credentials go with the first request rather than only after a challenge. For
                // user "u" and a null password the header carries Base64 of "u:".
                request.Credentials = new NetworkCredential(username, password ?? "");
                request.Headers[HttpRequestHeader.Authorization] = "Basic " +
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + (password ?? "")));
            }

            // ContentLength must be set before GetRequestStream; null data sends an empty body of
            // length 0.
            byte[] body = Encoding.UTF8.GetBytes(data ?? "");
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            // Only a WebException that carries an HTTP reply is caught below; timeouts and DNS or
            // connection failures have no HttpWebResponse and propagate unchanged.
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    _log.Debug(string.Format("POST {0}: {1} {2}", url, (int)response.StatusCode, response.StatusDescription));
                    return ReadBody(response);
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                using (HttpWebResponse response = (HttpWebResponse)ex.Response)
                {
                    string text = ReadBody(response);
                    string status = string.Format("{0} {1}", (int)response.StatusCode, response.StatusDescription);
                    // The detail is the server's body when present, otherwise e.g. "500 Internal
                    // Server Error"; the WebException is kept as the inner exception.
                    throw new HttpResponseException(string.Format("POST {0} answered {1}", url, status),
                        string.IsNullOrEmpty(text) ? status : text, ex);
                }
            }
        }

        private static string ReadBody(HttpWebResponse response)
        {
            Encoding encoding = Encoding.UTF8;
            // A missing charset leaves UTF-8. An unknown or malformed name makes GetEncoding throw
            // ArgumentException, and the reply is then read as UTF-8.
            if (!string.IsNullOrEmpty(response.CharacterSet))
            {
                try { encoding = Encoding.GetEncoding(response.CharacterSet); }
                catch (ArgumentException) { }
            }
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
