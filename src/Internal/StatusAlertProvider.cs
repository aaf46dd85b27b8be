/*
 * Runs a StatusAlertProcessor pass for the instance named by element 0 of the object-array
 * argument, after storing that name in CxtbllAccess.Instance. A failed cast or any failure in the
 * pass is logged here and not rethrown to the caller.
 */
using System;
using static LordeVan.XStream.Library.Log;
using log4net;

namespace LordeVan.XStream.Library.Internal
{
    public class StatusAlertProvider : InternalProvider
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(StatusAlertProvider));

        public void Process(object parameters)
        {
            try
            {
                CxtbllAccess.Instance = (String)((Object[])parameters)[0];
                // The instance name is pushed onto the log4net context for this run's log lines.
                using IDisposable context = NDC.Push(CxtbllAccess.Instance);
                StatusAlertProcessor p = new StatusAlertProcessor();
                p.Process();
            }
            catch (Exception ex)
            {
                _log.Error("There was a problem with the StatusAlertProvider class.", ex);
            }
        }
    }
}
