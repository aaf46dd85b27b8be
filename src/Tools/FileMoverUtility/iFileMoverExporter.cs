using System.Collections.Generic;
using System.IO;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    /// <summary>
    /// One destination of a FileMover. FileMover builds it from the settings of one exporter group,
    /// sets its name to the group name, and hands it each file; the stream is disposed as soon as
    /// ExportFile returns, so the export must be finished by then.
    /// </summary>
    public abstract class iFileMoverExporter
    {
        public string name { get; set; }

        public abstract void UpdateSettings(Dictionary<string, string> settings);

        public abstract void ExportFile(string filename, MemoryStream data);
    }
}
