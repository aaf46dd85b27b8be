/*
 * Runs a StoredProcedure pass for the instance named by element 0 of the object-array argument,
 * with that name stored in CxtbllAccess.Instance and on the log4net NDC. Any failure is logged
 * here and not rethrown.
 */
using System;
using static LordeVan.XStream.Library.Log;
using log4net;

namespace LordeVan.XStream.Library.Internal
{
    public class StoredProcedureProvider : InternalProvider
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(StoredProcedureProvider));

        public void Process(object parameters)
        {
            try
            {
                CxtbllAccess.Instance = (String)((Object[])parameters)[0];
                using IDisposable context = NDC.Push(CxtbllAccess.Instance);
                StoredProcedure p = new StoredProcedure();
                p.Process();
            }
            catch (Exception ex)
            {
                _log.Error("There was a problem with the StoredProcedureProvider class.", ex);
            }
        }
    }
}
