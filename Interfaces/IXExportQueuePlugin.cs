using System.Collections.Generic;
using System.Data;

namespace LordeVan.XStream.Interfaces
{
    /// <summary>
    /// A queue plugin that exports one queue entry and returns its result text.
    /// </summary>
    public interface IXExportQueuePlugin
    {
        string Export(DataRow row);

        void UpdateSettings(Dictionary<string, string> settings);
    }
}
