/*
 * Delivers one queued HTTP request. ProcessQueueEntry reads the queue row's columns and passes
 * them to ProcessQueueEntryHttpPost. That method stamps a lock time on the entry through
 * spUpdateQueueEntry, posts the data with HttpUtility.SendHttp, and on success calls the same
 * procedure to store the response, reset the lock time to a fixed value and mark the entry
 * successful. An HttpResponseException's Response becomes the return value; null means the post
 * went through, and other exceptions propagate.
 */
using LordeVan.Utilities;
using LordeVan.Utilities.General;
using LordeVan.Utilities.General.Exceptions;
using LordeVan.Utilities.General.Utilities;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace LordeVan.XStream.Library
{
    public class QueueEntryHttpProcessor : HostContact
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(QueueEntryHttpProcessor));
        private static ILog Log
        {
            get { return _log; }
        }

        /// <summary>
        /// No settings are kept; every value comes from the queue row.
        /// </summary>
        public override void UpdateSettings()
        {
            //nothing to update
        }

        /// <summary>
        /// QueueID must parse as an int, or the resulting FormatException propagates. Only
        /// HttpResponseException is turned into a return value.
        /// </summary>
        public override string ProcessQueueEntry(DataRow queueRow)
        {
            string errCode = null;
            try
            {
                ProcessQueueEntryHttpPost(int.Parse(queueRow["QueueID"].ToString()), queueRow["URL"].ToString(), queueRow["Data"].ToString(), queueRow["ContentType"].ToString(),
                                    queueRow["SoapAction"].ToString(), queueRow["RemoteUsername"].ToString(), queueRow["RemotePassword"].ToString());
            }
            catch (HttpResponseException ex)
            {
                errCode = ex.Response;
            }
            return errCode;
        }



        private void ProcessQueueEntryHttpPost(int queueId, string url, string data, string contentType, string soapAction, string username, string password)
        {
            CxtbllAccess accessLayer = new CxtbllAccess();
            //set lock time on queue entry
            List<Parameter> paramList = new List<Parameter>();
            // The lock time marks the entry as in progress before the post. The second call to the
            // same procedure below resets it.
            paramList.Add(new Parameter("queueId", SqlDbType.Int, queueId));
            paramList.Add(new Parameter("lockTime", SqlDbType.DateTime, GeneralUtility.SyradexNow()));
            accessLayer.FetchSP("spUpdateQueueEntry", paramList);

            //accept all self-signed certificates (needed for hosts whose certificates are not publicly issued) while this post runs
            RemoteCertificateValidationCallback acceptAll = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                return true;
            };
            ServicePointManager.ServerCertificateValidationCallback += acceptAll;

            //send data via http post
            Log.Debug("Posting data to " + url);
            string result = "";
            try
            {
                // Username and password are trimmed before sending. A DBNull column gives ""
                // through ToString, so neither is null here.
                result = HttpUtility.SendHttp(data, url, contentType, soapAction, username.Trim(), password.Trim());
            }
            catch (Exception ex)
            {
                Log.Error("Error posting data to: " + url, ex);
                // Rethrown after logging, so the success update below is skipped and the entry
                // keeps the lock time set above.
                throw;
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= acceptAll;
            }

            //update queue entry
            Log.Debug("Post completed, updating queue entry");
            paramList = new List<Parameter>();
            paramList.Add(new Parameter("queueId", SqlDbType.Int, queueId));
            // This fixed lock time, together with success = 1 and the response text, records a
            // completed post.
            paramList.Add(new Parameter("lockTime", SqlDbType.DateTime, new DateTime(1900, 1, 1, 0, 0, 0)));
            paramList.Add(new Parameter("lastResult", SqlDbType.Text, result));
            paramList.Add(new Parameter("success", SqlDbType.Bit, 1));
            accessLayer.FetchSP("spUpdateQueueEntry", paramList);
        }
    }
}
