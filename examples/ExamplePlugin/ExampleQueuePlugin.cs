using System;
using System.Data;
using System.IO;
using LordeVan.XStream.Interfaces;
using LordeVan.XStream.Library;

namespace LordeVan.XStream.Examples
{
    /// <summary>
    /// Queue plugin (ActionType 12, PluginExportType EXAMPLEQUEUE): appends the entry's QueueID to the
    /// file named by OutputFile. With RaiseEmailError=true it reports an error through emailError
    /// (mailed per the ERROREMAILHANDLING_* settings) and still completes the entry.
    /// </summary>
    [ExportType(12)]
    [PluginExportType("EXAMPLEQUEUE")]
    public class ExampleQueuePlugin : IXStreamQueuePlugin, IManagedErrorEmailPlugin
    {
        private readonly ConfigurationSettings configuration = new ConfigurationSettings();

        public event ErrorEmailEventHandler emailError;

        public ConfigurationSettings Configuration
        {
            get { return configuration; }
        }

        public void UpdateSettings(IXStreamPluginConfiguration settings)
        {
            configuration.LoadSettings(settings.Settings);
        }

        public void Process(DataRow row)
        {
            File.AppendAllText(configuration.GetSettingNoDefault("OutputFile"), row["QueueID"] + Environment.NewLine);
            if (configuration.GetSetting("RaiseEmailError", false) && emailError != null)
            {
                emailError(new InvalidOperationException("EXAMPLEQUEUE was asked to report queue entry " + row["QueueID"]));
            }
        }
    }
}
