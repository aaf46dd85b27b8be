using System.Data;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// Hosts an IBatchContact. Its ExportAll result string is the failure text, with empty meaning
    /// success.
    /// </summary>
    public class BatchContactHost : Recurrence
    {
		private IBatchContact batch;

		private int intExportType;

		public int ExportType
		{
			get { return intExportType; }
		}

		public BatchContactHost(IBatchContact objBatchContact, int intType, string strConfigXml)
		{
			batch = objBatchContact;
			intExportType = intType;
			batch.Configuration.LoadSettings(strConfigXml);
            // SqlQueryTimeout is applied only when the key is present. A value that does not parse
            // as an integer falls back to 600. The override is thread-static, so it affects every
            // CxtbllAccess on this thread, not just this batch.
            if (batch.Configuration.Settings.ContainsKey("SqlQueryTimeout"))
            {
                int timeoutSeconds;
                if (!(int.TryParse(batch.Configuration.Settings["SqlQueryTimeout"], out timeoutSeconds)))
                {
                    timeoutSeconds = CxtbllAccess.DEFAULT_TIMEOUT;
                }

                CxtbllAccess.OverrideQueryTimeout = timeoutSeconds;  
            }
			// Runs after the timeout override so any queries made while updating settings already
			// use it.
			batch.UpdateSettings();

		}

		/// <summary>
		/// The row argument is not used. The export works only from the settings loaded in the
		/// constructor. An empty or null result means success to the caller.
		/// </summary>
		public string ExportAll(DataRow row)
		{
            return batch.ExportAll();
		}
    }
}
