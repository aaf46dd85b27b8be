/*
 * Runs one SQL text against a database instance. Element 0 of the object array names the instance,
 * and element 1 holds the SQL passed to DatabaseExecution.Process. Errors that Process rethrows,
 * and bad casts, are logged here and not rethrown.
 */
using System;
using static LordeVan.XStream.Library.Log;
using log4net;

namespace LordeVan.XStream.Library.Internal
{
    public class DatabaseExecutionProvider : InternalProvider
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(DatabaseExecutionProvider));

        public void Process(object parameters)
        {
            try
            {
                CxtbllAccess.Instance = (String)((Object[])parameters)[0];
                using IDisposable context = NDC.Push(CxtbllAccess.Instance);
                DatabaseExecution p = new DatabaseExecution();
                p.Process((String)((Object[])parameters)[1]);
            }
            catch (Exception ex)
            {
                _log.Error("There was a problem with the DBCleanupAndMaintenanceProvider.", ex);
            }
        }
    }
}
