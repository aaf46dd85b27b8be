/*
 * Pulls e-mail attachments from a mailbox over IMAP or POP3 and returns them as in-memory streams.
 * UpdateSettings must be called first: it validates the connection settings and fixes the
 * protocol. ImportFiles reads those fields to configure an EmailUtility, fetch the messages, and
 * copy each matching attachment into a FileMoverImporterStream. Import of a single file by name is
 * not offered.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Chilkat;
using LordeVan.Utilities.General;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    internal class EmailImporter : iFileMoverImporter
    {
        private string _host = String.Empty;
        private string _username = String.Empty;
        private string _password = String.Empty;
        private string _mailbox = String.Empty;
        private bool _ssl;
        private int _port;
        private bool _useIMAP;
        private string _imapCriteria = String.Empty;
        private static readonly ILog _log = LogManager.GetLogger(typeof(EmailImporter));

        /// <summary>
        /// Method for updating settings based on defaults parameters of the task.
        /// </summary>
        public void UpdateSettings(Dictionary<string, string> settings) 
        {
            // Case-insensitive copy of the stored settings.
            Dictionary<string,string> caseInsensitiveSettings = new Dictionary<string,string>(settings, StringComparer.OrdinalIgnoreCase);
            // Validate Required Settings
            _host = caseInsensitiveSettings.ContainsKey("Host") ? caseInsensitiveSettings["Host"] : "";
            // Lookups go through the copy, so "host" or "HOST" both satisfy this check. A missing
            // or blank value throws, and Host is checked first.
            if (String.IsNullOrWhiteSpace(_host))
                throw new Exception("Host setting missing");

            _username = caseInsensitiveSettings.ContainsKey("Username") ? caseInsensitiveSettings["Username"] : "";
            if (String.IsNullOrWhiteSpace(_username))
                throw new Exception("Login setting missing");

            _password = caseInsensitiveSettings.ContainsKey("Password") ? caseInsensitiveSettings["Password"] : "";
            if (String.IsNullOrWhiteSpace(_password))
                throw new Exception("Password setting missing");

            // Mailbox falls back to Inbox only when the key is absent; a key present with a blank
            // value still throws. Only the IMAP path uses it.
            _mailbox = caseInsensitiveSettings.ContainsKey("Mailbox") ? caseInsensitiveSettings["Mailbox"] : "Inbox";
            if (String.IsNullOrWhiteSpace(_mailbox))
                throw new Exception("Mailbox setting missing");

            // SSL is turned on only by the text true, in any case. Values such as 1 or yes leave
            // it off.
            _ssl = caseInsensitiveSettings.ContainsKey("SSL") ? caseInsensitiveSettings["SSL"].ToLower() == "true" : false;

            // When Port is absent, _port keeps its current value, which is 0 on a new instance. A
            // value that does not parse is set to 0 by TryParse. Either way, 0 ends in the
            // exception below.
            if (caseInsensitiveSettings.ContainsKey("Port"))
                int.TryParse(caseInsensitiveSettings["Port"], out _port);
            if (_port == 0)
                throw new Exception("Port setting missing or invalid");

            // Subprotocol configuration
            _useIMAP = caseInsensitiveSettings.ContainsKey("UseIMAP") ? caseInsensitiveSettings["UseIMAP"].ToLower() == "true" : false;
            // The criteria default to UNSEEN and are passed unchanged to RetriveIMAPEmails. The
            // POP3 branch never uses them.
            _imapCriteria = caseInsensitiveSettings.ContainsKey("IMAPcriteria") ? caseInsensitiveSettings["IMAPcriteria"] : "UNSEEN";
        }

        /// <summary>
        /// Method for importing a single file.
        /// </summary>
        /// <param name="filename">File name, not including path.</param>
        /// <returns>Resultant Stream</returns>
        public Stream ImportFile(string filename)
        {
            // Always throws, whatever the name; callers must use ImportFiles.
            throw new Exception("This functionality is not supported via Email Import.");
        }

        /// <summary>
        /// Method for importing a group of files. Example: (*.xml)
        /// </summary>
        /// <param name="searchExpression">Search Expression: the attachment names to import, with * and ? wildcards (case ignored); empty takes all.</param>
        /// <returns>List of file names</returns>
        public List<FileMoverImporterStream> ImportFiles(string searchExpression)
        {
            List<FileMoverImporterStream> attachments = new List<FileMoverImporterStream>();
            Regex pattern = SftpUtility.WildcardToRegex(searchExpression);
            // Starts as an empty bundle, so the finally block has an object to dispose even when
            // retrieval throws before replacing it.
            EmailBundle emails = new EmailBundle();
            try
            {
                using (EmailUtility eUtil = new EmailUtility())
                {
                    if (_useIMAP)
                    {
                        // IMAP uses the mailbox and criteria settings. The POP3 branch below
                        // connects with host, credentials, port and SSL only.
                        eUtil.ConfigIMAP(_host, _username, _password, _mailbox, _ssl, _port);
                        // Retrieval errors are logged and rethrown, so a failed fetch is not taken
                        // for an empty mailbox.
                        try { emails = eUtil.RetriveIMAPEmails(_imapCriteria); }
                        catch(Exception ex) { 
                            _log.Error(String.Format("Failed to retrieve IMAP emails, eror: {0}", eUtil.lastError("IMAP")), ex); 
                            throw;
                        }
                    }
                    else
                    {
                        eUtil.ConfigPOP(_host, _username, _password, _port, _ssl); 
                        try { emails = eUtil.RetrievePopEmails(); }
                        catch (Exception ex) { 
                            _log.Error(String.Format("Failed to retrieve POP3 emails, eror: {0}", eUtil.lastError("POP3")), ex); 
                            throw;
                        }
                    }
                if (emails != null)
                    {
                        for (int i = 0; i < emails.MessageCount; i++)
                        {
                            using (Email email = emails.GetEmail(i))
                            {
                                if (email.NumAttachments > 0)
                                {
                                    for (int j = 0; j < email.NumAttachments; j++)
                                    {
                                        // Attachments whose names do not match are skipped. A null
                                        // name is tested as an empty string, so it matches only a
                                        // pattern that accepts empty text.
                                        if (!pattern.IsMatch(email.GetAttachmentFilename(j) ?? "")) { continue; }
                                        FileMoverImporterStream stream = new FileMoverImporterStream();
                                            stream.fileName = email.GetAttachmentFilename(j);
                                            // Each stream wraps the byte array returned for the
                                            // attachment, so it does not depend on the email
                                            // object disposed at the end of this iteration.
                                            stream.data = new MemoryStream(email.GetAttachmentData(j));
                                            attachments.Add(stream);                                        
                                    }
                                }
                                else { _log.Warn(String.Format("Message from {0} did not have an attachment and was ignored", email.From)); }
                            }
                        }
                    }
                }
            }
            catch (Exception) { throw; }
            finally { if (emails != null) emails.Dispose(); }
            // The list is empty, not null, when nothing matched or no messages came back. A
            // message whose attachments all fail the pattern logs nothing.
            return attachments;
        }
    }
}
