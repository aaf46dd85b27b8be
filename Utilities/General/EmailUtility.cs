using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Chilkat;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;

namespace LordeVan.Utilities.General
{
    /// <summary>
    /// Fetches a mailbox over IMAP or POP3 into an EmailBundle holding each message's sender and
    /// attachments. Configure a protocol, then retrieve; a failed retrieval throws and its message
    /// stays readable through lastError.
    /// </summary>
    public class EmailUtility : IDisposable
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(EmailUtility));

        private readonly ImapClient _imap = new ImapClient();
        private readonly Pop3Client _pop = new Pop3Client();
        private readonly Dictionary<string, string> _errors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string _imapHost, _imapUser, _imapPassword, _imapMailbox, _popHost, _popUser, _popPassword;
        private bool _imapSsl, _popSsl;
        private int _imapPort, _popPort;

        public void ConfigIMAP(string host, string user, string password, string mailbox, bool ssl, int port)
        {
            _imapHost = host;
            _imapUser = user;
            _imapPassword = password;
            _imapMailbox = mailbox;
            _imapSsl = ssl;
            _imapPort = port;
        }

        public void ConfigPOP(string host, string user, string password, int port, bool ssl)
        {
            _popHost = host;
            _popUser = user;
            _popPassword = password;
            _popPort = port;
            _popSsl = ssl;
        }

        /// <summary>
        /// Fetches the messages of the configured mailbox that match criteria, a raw IMAP SEARCH
        /// query such as "UNSEEN", and marks them read so an "UNSEEN" search skips them next time.
        /// </summary>
        public EmailBundle RetriveIMAPEmails(string criteria)
        {
            try
            {
                Connect(_imap, _imapHost, _imapPort, _imapSsl, _imapUser, _imapPassword);
                ImapFolder folder = (ImapFolder)_imap.GetFolder(_imapMailbox);
                folder.Open(FolderAccess.ReadWrite);
                IList<UniqueId> uids = folder.Search(criteria).UniqueIds;
                EmailBundle bundle = new EmailBundle();
                foreach (UniqueId uid in uids)
                    using (MimeMessage message = folder.GetMessage(uid))
                        bundle.AddEmail(ToEmail(message));
                if (uids.Count > 0)
                    folder.AddFlags(uids, MessageFlags.Seen, true);
                _imap.Disconnect(true);
                _log.Info(string.Format("Fetched {0} message(s) from {1} on {2}.", bundle.MessageCount, _imapMailbox, _imapHost));
                return bundle;
            }
            catch (Exception ex)
            {
                _errors["IMAP"] = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Fetches every message of the POP3 mailbox and deletes them from the server, so the next
        /// run does not fetch them again.
        /// </summary>
        public EmailBundle RetrievePopEmails()
        {
            try
            {
                Connect(_pop, _popHost, _popPort, _popSsl, _popUser, _popPassword);
                EmailBundle bundle = new EmailBundle();
                int count = _pop.Count;
                for (int i = 0; i < count; i++)
                    using (MimeMessage message = _pop.GetMessage(i))
                        bundle.AddEmail(ToEmail(message));
                if (count > 0)
                    _pop.DeleteMessages(0, count);
                _pop.Disconnect(true);
                _log.Info(string.Format("Fetched {0} message(s) from {1}.", count, _popHost));
                return bundle;
            }
            catch (Exception ex)
            {
                _errors["POP3"] = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// The message of the last failed retrieval for protocol ("IMAP" or "POP3"), or "" when none failed.
        /// </summary>
        public string lastError(string protocol)
        {
            string error;
            return _errors.TryGetValue(protocol ?? "", out error) ? error : "";
        }

        public void Dispose()
        {
            _imap.Dispose();
            _pop.Dispose();
        }

        /// <summary>
        /// ssl means TLS from the start; otherwise STARTTLS is used when the server offers it.
        /// </summary>
        private static void Connect(MailService client, string host, int port, bool ssl, string user, string password)
        {
            client.Connect(host, port, ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
            client.Authenticate(user, password);
        }

        private static Email ToEmail(MimeMessage message)
        {
            Email email = new Email { From = message.From.ToString() };
            foreach (MimePart part in message.Attachments.OfType<MimePart>())
            {
                using (MemoryStream data = new MemoryStream())
                {
                    part.Content.DecodeTo(data);
                    email.AddDataAttachment(part.FileName, data.ToArray());
                }
            }
            return email;
        }
    }
}
