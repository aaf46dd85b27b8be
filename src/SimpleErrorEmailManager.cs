/*
 * Turns a plugin's emailError events into queued error emails. LoadAConfiguration reads the
 * addresses, text and rate-limit settings from the plugin's configuration, and it marks the
 * manager unusable when a required one is absent. When an event fires, sendErrorEmail checks that
 * mark, then checks a rolling history that caps how many emails one exception type may send per
 * time window. It then builds a body from the configured text and the exception chain and inserts
 * it into a mail outbox table through spInsertMailOutbox.
 */
namespace LordeVan.XStream.Library
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;
    using LordeVan.Utilities.General;

    public class SimpleErrorEmailManager : IErrorEmailManager
    {
        // Required Keys in the config section to fully specify an email
        public const string KEY_EmailFromName = "ERROREMAILHANDLING_EmailFromName";
        public const string KEY_EmailTo = "ERROREMAILHANDLING_EmailAddressList";
        public const string KEY_EmailFrom = "ERROREMAILHANDLING_FromEmail";
        public const string KEY_EmailSubject = "ERROREMAILHANDLING_Subject";
        public const string KEY_EmailBody = "ERROREMAILHANDLING_Body";

        // Optional Keys in the config section to further determine behavior of the exception emailer
        public const string KEY_AppendExceptionData = "ERROREMAILHANDLING_AppendExceptionData";
        public const string KEY_SecondsBeforeResending = "ERROREMAILHANDLING_SecondsBeforeResending";
        public const string KEY_MaxEmails = "ERROREMAILHANDLING_MaxEmails";

        /// <summary>
        /// Stays true until a configuration sets KEY_AppendExceptionData, so exception details are
        /// added by default.
        /// </summary>
        private bool AppendExceptionContent = true;

        private string EmailFrom;
        private string EmailFromName;
        private string EmailTo;
        private string EmailSubject;
        private string EmailBody;
        /// <summary>
        /// These are zero and TimeSpan.Zero until configured; a zero maximum lets no email through.
        /// </summary>
        private int MaxNumberOfEmailsInTimeInterval { get; set; }
        private TimeSpan TimeInterval { get; set; }

        /// <summary>
        /// Each entry is the send time and the hash of the exception type's name; entries older
        /// than TimeInterval are dropped on each check.
        /// </summary>
        private List<KeyValuePair<DateTime, int>> ErrorHistory = new List<KeyValuePair<DateTime, int>>();
        private bool hasMissingConfigurationValues = false;

        public void SetErrorEmailHandler(IManagedErrorEmailPlugin plugin)
        {
            // Subscribes this manager's sendErrorEmail to the plugin's event. The removal below
            // works because delegates for the same method and target compare equal.
            plugin.emailError += new ErrorEmailEventHandler(sendErrorEmail);
        }

        public void RemoveErrorEmailHandler(IManagedErrorEmailPlugin plugin)
        {
            plugin.emailError -= new ErrorEmailEventHandler(sendErrorEmail);
        }

        public void LoadAConfiguration(LordeVan.XStream.Interfaces.IXStreamPluginConfiguration config)
        {
            // Cleared first, so a new configuration can re-enable a manager that an earlier one
            // disabled.
            hasMissingConfigurationValues = false;

            // A missing To, From, Subject, Body or MaxEmails key disables sending. The early
            // returns leave the remaining fields as they were, which has no effect while the flag
            // is set.
            if (config.ContainsKey(KEY_EmailTo))
            {
                EmailTo = config.GetSetting(KEY_EmailTo);
            }
            else
            {
                hasMissingConfigurationValues = true;
                return;
            }

            if (config.ContainsKey(KEY_EmailFrom))
            {
                EmailFrom = config.GetSetting(KEY_EmailFrom);
            }
            else
            {
                hasMissingConfigurationValues = true;
                return;
            }

            if (config.ContainsKey(KEY_EmailFromName))
            {
                EmailFromName = config.GetSetting(KEY_EmailFromName);
            }
            else
            {
                // Without a display name, the from address is used as the name.
                EmailFromName = EmailFrom;
            }

            if (config.ContainsKey(KEY_EmailSubject))
            {
                EmailSubject = config.GetSetting(KEY_EmailSubject);
            }
            else
            {
                hasMissingConfigurationValues = true;
                return;
            }

            if (config.ContainsKey(KEY_EmailBody))
            {
                EmailBody = config.GetSetting(KEY_EmailBody);
            }
            else
            {
                hasMissingConfigurationValues = true;
                return;
            }

            if (config.ContainsKey(KEY_AppendExceptionData))
            {
                try
                {
                    // Read only when the key exists, so otherwise the previous or initial true
                    // value stays; a value that cannot be parsed turns appending off.
                    AppendExceptionContent = GeneralUtility.ParseStringToBool(config.GetSetting(KEY_AppendExceptionData), false, false);
                }
                catch (Exception)
                {
                    AppendExceptionContent = false;
                }
            }
            if (config.ContainsKey(KEY_SecondsBeforeResending))
            {
                try
                {
                    // The value is in whole seconds, so "600" gives ten minutes. Without the key,
                    // TimeInterval keeps its previous value, Zero at first; a non-numeric value
                    // disables sending.
                    TimeInterval = new TimeSpan(0, 0, Convert.ToInt32(config.GetSetting(KEY_SecondsBeforeResending)));
                }
                catch (Exception)
                {
                    hasMissingConfigurationValues = true;
                    return;
                }
            }
            if (config.ContainsKey(KEY_MaxEmails))
            {
                try
                {
                    // "3" allows three emails per exception type per window.
                    MaxNumberOfEmailsInTimeInterval = Convert.ToInt32(config.GetSetting(KEY_MaxEmails));
                }
                catch (Exception)
                {
                    hasMissingConfigurationValues = true;
                    return;
                }
            }
            else
            {
                hasMissingConfigurationValues = true;
            }
        }

        private bool CheckErrorHistoryForRateLimit(string ExceptionClassName)
        {
            // Pruning uses this moment; the new entry takes a fresh DateTime.Now.
            DateTime dtmToday = DateTime.Now;

            // Keeps only entries still inside the window. With TimeInterval at Zero every earlier
            // entry is dropped, so the count below is zero and each error is sent as long as the
            // maximum is above zero.
            ErrorHistory = ErrorHistory.Where(a => a.Key.Add(TimeInterval) > dtmToday)
                .ToList();

            // Types are told apart by the hash of the full type name, so two names with equal
            // hashes share one limit.
            int hashCodeToCheck = ExceptionClassName.GetHashCode();

            // With a maximum of 3 and a 600-second window, the fourth InvalidOperationException
            // within ten minutes is refused; once the oldest entry is older than 600 seconds,
            // another is allowed. Refused errors are not added to the history.
            if (ErrorHistory.Count(a => a.Value == hashCodeToCheck) < MaxNumberOfEmailsInTimeInterval)
            {
                // A list, so two errors in the same DateTime tick are both kept.
                ErrorHistory.Add(new KeyValuePair<DateTime, int>(DateTime.Now, hashCodeToCheck));
                return true;
            }

            return false;
        }

        private static void QueueOutboundEmail(double orderID, string emailAddress, string subject, string body,
           string ccEmailAddress, string returnEmail, string returnName, byte[] attachment, string attachmentName)
        {
            // Nothing is queued for a null or empty To address.
            if (!string.IsNullOrEmpty(emailAddress))
            {
                CxtbllAccess objOutbox = new CxtbllAccess();

                List<Parameter> lstParameters = new List<Parameter>();
                lstParameters.Add(new Parameter("@ReturnEmailAddress", SqlDbType.VarChar, returnEmail, 250));
                lstParameters.Add(new Parameter("@ReturnName", SqlDbType.VarChar, returnName, 250));
                lstParameters.Add(new Parameter("@ToEmail", SqlDbType.VarChar, emailAddress, -1));
                lstParameters.Add(new Parameter("@Subject", SqlDbType.VarChar, subject, 250));
                lstParameters.Add(new Parameter("@Body", SqlDbType.VarChar, body, -1));
                lstParameters.Add(new Parameter("@CCEmailAddress", SqlDbType.VarChar, ccEmailAddress, 100));

                // The attachment parameters are sent only when an attachment is given.
                if (attachment != null)
                {
                    lstParameters.Add(new Parameter("@Attachment", SqlDbType.VarBinary, attachment, -1));
                    lstParameters.Add(new Parameter("@AttachmentFileName", SqlDbType.VarChar, attachmentName, 100));
                }

                objOutbox.FetchSP("spInsertMailOutbox", lstParameters);
            }

        }

        private void sendErrorEmail(Exception ex)
        {
            // A manager with missing settings drops every error without sending.
            if (hasMissingConfigurationValues)
                return;

            // The rate limit is checked, and the history updated, before the body is built.
            if (CheckErrorHistoryForRateLimit(ex.GetType().ToString()))
            {
                StringBuilder sbBodyMessage = new StringBuilder(EmailBody);



                if (AppendExceptionContent)
                {
                    Exception objInitialException = ex;

                    int maxLevelDeep = 0;

                    sbBodyMessage
                    .Append(Environment.NewLine)
                    .Append(Environment.NewLine);
                    sbBodyMessage.Append(objInitialException.GetType().Name)
                    .Append(Environment.NewLine);

                    // The message starts on its own line, and the stack trace follows it with no
                    // separator.
                    if (!string.IsNullOrEmpty(objInitialException.Message))
                    {
                        sbBodyMessage.Append(Environment.NewLine).Append(objInitialException.Message);
                    }

                    if (!string.IsNullOrEmpty(objInitialException.StackTrace))
                    {
                        sbBodyMessage.Append(objInitialException.StackTrace);
                    }

                    // At most three inner exceptions are appended; a chain of five gives the outer
                    // one plus the next three.
                    while (objInitialException.InnerException != null &&
                          maxLevelDeep < 3
                        )
                    {
                        objInitialException = objInitialException.InnerException;

                        sbBodyMessage
                        .Append(Environment.NewLine)
                        .Append(Environment.NewLine);


                        sbBodyMessage.Append("Inner Exception:")
                            .Append(objInitialException.GetType().Name)
                            .Append(Environment.NewLine);

                        if (!string.IsNullOrEmpty(objInitialException.Message))
                        {
                            sbBodyMessage.Append(Environment.NewLine).Append(objInitialException.Message);
                        }

                        if (!string.IsNullOrEmpty(objInitialException.StackTrace))
                        {
                            sbBodyMessage.Append(objInitialException.StackTrace);
                        }

                        maxLevelDeep++;
                    }




                }

                string mailMessage = sbBodyMessage.ToString();

                // Sent with order ID 0, an empty CC, no attachment, and the configured from
                // address and name as the return address.
                SimpleErrorEmailManager.QueueOutboundEmail(0, EmailTo, EmailSubject, mailMessage, "",
                    EmailFrom, EmailFromName, null, null);

            }
        }
    }
}
