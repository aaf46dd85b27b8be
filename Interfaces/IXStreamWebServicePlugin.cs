using System.IO;
using System.ServiceModel.Web;

namespace LordeVan.XStream.Interfaces
{
    /// <summary>
    /// A plugin that answers a web service request.
    /// </summary>
    public interface IXStreamWebServicePlugin
    {
        Stream Process(string[] parameters, Stream data, ref WebOperationContext context);

        void UpdateSettings(IXStreamPluginConfiguration configuration);
    }
}
