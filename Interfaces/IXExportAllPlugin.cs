using System.Collections.Generic;

namespace LordeVan.XStream.Interfaces
{
    /// <summary>
    /// A batch plugin that exports everything that is due in one call (recurring task, ExportType Plugin).
    /// </summary>
    public interface IXExportAllPlugin
    {
        string ExportAll();

        void UpdateSettings(Dictionary<string, string> settings);
    }
}
