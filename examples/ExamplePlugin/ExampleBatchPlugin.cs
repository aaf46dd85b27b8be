using System;
using System.Collections.Generic;
using System.IO;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Examples
{
    /// <summary>
    /// Recurring task plugin (ExportType 12, PluginExportType EXAMPLEBATCH): appends a line to the
    /// file named by the OutputFile setting. A missing setting is returned as the failure text.
    /// </summary>
    [ExportType(12)]
    [PluginExportType("EXAMPLEBATCH")]
    public class ExampleBatchPlugin : IXExportAllPlugin
    {
        private string outputFile;

        public void UpdateSettings(Dictionary<string, string> settings)
        {
            settings.TryGetValue("OutputFile", out outputFile);
        }

        public string ExportAll()
        {
            if (string.IsNullOrEmpty(outputFile))
            {
                return "Required setting missing: OutputFile";
            }
            File.AppendAllText(outputFile, "EXAMPLEBATCH " + DateTime.Now.ToString("s") + Environment.NewLine);
            return null;
        }
    }
}
