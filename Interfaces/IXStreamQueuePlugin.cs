using System.Data;

namespace LordeVan.XStream.Interfaces
{
    /// <summary>
    /// A queue plugin that processes one queue entry.
    /// </summary>
    public interface IXStreamQueuePlugin
    {
        void Process(DataRow row);

        void UpdateSettings(IXStreamPluginConfiguration configuration);
    }
}
