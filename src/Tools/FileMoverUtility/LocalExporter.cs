using System;
using System.Collections.Generic;
using System.IO;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    /// <summary>
    /// Writes each file to a local folder, replacing a file of the same name.
    /// Settings: filepath.
    /// </summary>
    internal class LocalExporter : iFileMoverExporter
    {
        public string directory { get; set; }

        public override void UpdateSettings(Dictionary<string, string> settings)
        {
            Dictionary<string, string> s = new Dictionary<string, string>(settings, StringComparer.OrdinalIgnoreCase);
            this.directory = s.ContainsKey("filepath") ? s["filepath"] : null;
        }

        public override void ExportFile(string filename, MemoryStream data)
        {
            using (FileStream file = new FileStream(Path.Combine(this.directory ?? "", filename), FileMode.Create, FileAccess.Write))
            {
                data.CopyTo(file);
            }
        }
    }
}
