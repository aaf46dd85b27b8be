using System.Data;

namespace LordeVan.XStream.Interfaces
{
    /// <summary>
    /// A batch plugin that is handed the recurring task row it runs for.
    /// </summary>
    public interface IXStreamBatchPlugin
    {
        void Process(DataRow row);

        void UpdateSettings(IXStreamPluginConfiguration configuration);
    }
}
