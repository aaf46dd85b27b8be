/*
 * Carries one recurrence task's settings from SubscriptionsProcessor.Process to the background
 * worker that builds its report and queues its email.
 */
namespace LordeVan.XStream.Library.Internal
{
    public class bwEventArgs
    {
        public int PKID { get; set; }
        public string Connection;
        public string Instance;
        public string CustomReportFormatID { get; set; }
        public string SQL { get; set; }
        public string MessageFormat { get; set; }
        /// <summary>
        /// Bw_DoWork appends ".pdf" or ".csv" to this name.
        /// </summary>
        public string AttachmentName { get; set; }
        public bool SendEmailNoData { get; set; }
        public string Email { get; set; }
        public string EmailSubject { get; set; }
        public string ReturnEmailAddress { get; set; }
        public string ReturnEmailName { get; set; }
    }
}
