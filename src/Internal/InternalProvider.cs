using System.Diagnostics;
using static LordeVan.XStream.Library.Log;
using log4net;
using ADODB;
using System.Web.Services.Protocols;

namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// This interface defines the services that are provided by the LordeVan.XStream.Library.Internal.InternalProvider.
    /// </summary>
    public interface InternalProvider
    {
        /// <summary>
        /// This method is the main method that the plugin management 
        /// system in XStream will use to process the batch objects.
        /// </summary>
        void Process(object parameters);
    }
}
