/*
 * BatchHost adapts an IBatch to the recurring-task schedule. Its constructor loads the row's
 * configuration XML into the batch and applies it, and Process hands each row to the batch.
 * Inheriting Recurrence lets it update its own schedule row; BatchExport holds nothing.
 */
using System.Data;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Library
{
    public class BatchExport
    {
        public BatchExport()
        { }
    }

    class BatchHost : Recurrence
    {
        IBatch _batch;

        public int ExportType { get; private set; }

        public BatchHost(IBatch batch, int type, string configXml)
        {
            _batch = batch;
            this.ExportType = type;
            batch.Configuration.LoadSettings(configXml);
            batch.UpdateSettings();
        }

        public void Process(DataRow row)
        {
            _batch.Process(row);
        }
    }
}
