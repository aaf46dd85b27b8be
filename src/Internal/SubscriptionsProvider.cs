/*
 * Runs a SubscriptionsProcessor pass for the instance named by element 0 of the object-array
 * argument, with that name stored in CxtbllAccess.Instance and on the log4net NDC. Any failure is
 * logged and not rethrown.
 */
using System;
using static LordeVan.XStream.Library.Log;
using log4net;

namespace LordeVan.XStream.Library.Internal
{
    public class SubscriptionsProvider : InternalProvider
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(SubscriptionsProvider));

        public void Process(object parameters)
        {
            try
            {
                CxtbllAccess.Instance = (String)((Object[])parameters)[0];
                using IDisposable context = NDC.Push(CxtbllAccess.Instance);
                SubscriptionsProcessor p = new SubscriptionsProcessor();
                p.Process();
            }
            catch (Exception ex)
            {
                _log.Error("There was a problem with the SubscriptionsProvider class.", ex);
            }
        }
    }
}
