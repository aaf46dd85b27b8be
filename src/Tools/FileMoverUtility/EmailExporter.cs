/*
 * Stores the recipient, sender, subject and body from one settings group in UpdateSettings.
 * ExportFile then passes them, with the file bytes and name, to the spInsertMailOutbox stored
 * procedure, making one call per exported file.
 */
using System.Collections.Generic;
using System.Linq;
using LordeVan.Utilities.General;
using LordeVan.XStream.Library;
using System.IO;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    /// <summary>
    /// Queues an exported file as an e-mail attachment in the mail outbox.
    /// Settings: toemail, ccemail, fromemail, fromname, subject, body.
    /// </summary>
    internal class EmailExporter : iFileMoverExporter
    {
        private string emailAddress {get;set;}
        private string subject {get;set;}
        private string body {get;set;}
        private string ccEmailAddress { get; set; }
        private string returnEmail { get; set; }
        private string returnName { get; set; }

        /// <summary>
        /// toemail, subject, body, fromemail and fromname are read with the indexer, so a missing
        /// one throws KeyNotFoundException. In FileMover.getExporters that error is logged and this
        /// exporter is left out of the list. Only ccemail is optional, and it defaults to an empty
        /// string.
        /// </summary>
        public override void UpdateSettings(Dictionary<string, string> settings)
        {
            // extract settings
            this.emailAddress = settings["toemail"];
            this.subject = settings["subject"];
            this.body = settings["body"];
            this.ccEmailAddress = (settings.ContainsKey("ccemail")) ? settings["ccemail"] : "";
            this.returnEmail = settings["fromemail"];
            this.returnName = settings["fromname"];
        }

        public override void ExportFile(string filename, MemoryStream data)
        {
            // An empty toemail value makes the export a silent no-op: nothing is queued and no
            // error is raised.
            if (!string.IsNullOrEmpty(this.emailAddress))
            {
                CxtbllAccess dbCall = new CxtbllAccess();
                string sp = "spInsertMailOutbox";
                List<Parameter> parameters = new List<Parameter>();

                parameters.Add(new Parameter("@ReturnEmailAddress", System.Data.SqlDbType.VarChar, this.returnEmail, 250));
                parameters.Add(new Parameter("@ReturnName", System.Data.SqlDbType.VarChar, this.returnName, 250));
                parameters.Add(new Parameter("@ToEmail", System.Data.SqlDbType.VarChar, this.emailAddress, -1));
                parameters.Add(new Parameter("@Subject", System.Data.SqlDbType.VarChar, this.subject, 250));
                parameters.Add(new Parameter("@Body", System.Data.SqlDbType.VarChar, this.body, -1));
                parameters.Add(new Parameter("@CCEmailAddress", System.Data.SqlDbType.VarChar, this.ccEmailAddress, 100));
                // ToArray copies the whole stream content regardless of its current position, so
                // the attachment holds every byte FileMover copied in.
                parameters.Add(new Parameter("@Attachment", System.Data.SqlDbType.VarBinary, data.ToArray(), -1));
                parameters.Add(new Parameter("@AttachmentFileName", System.Data.SqlDbType.VarChar, filename, 100));

                dbCall.FetchSP(sp, parameters);
            }
        }
    }
}
