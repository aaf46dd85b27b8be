/*
 * Runs a PostProcess pass for the instance named by element 0 of the object-array argument, with
 * that name on the log4net NDC while it runs. Any exception, including a failed cast, is logged
 * and not rethrown.
 */
using System;
using static LordeVan.XStream.Library.Log;
using log4net;

namespace LordeVan.XStream.Library.Internal
{
    public class PostProcessProvider : InternalProvider
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(PostProcessProvider));

        public void Process(object parameters)
        {
            try
            {
                CxtbllAccess.Instance = (String)((Object[])parameters)[0];
                using IDisposable context = NDC.Push(CxtbllAccess.Instance);
                PostProcess p = new PostProcess();
                p.Process();
            }
            catch (Exception ex)
            {
                _log.Error("There was a problem with the PostProcessProvider.", ex);
            }
        }
    }
}
