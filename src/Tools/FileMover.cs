using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using LordeVan.Utilities.General;
using LordeVan.XStream.Library.Tools.FileMoverUtility;
using LordeVan.XStream.Interfaces;
using System.Linq;
using log4net;

namespace LordeVan.XStream.Library.Tools
{
    /* Example config of supported exporters:
     * 
     *  <add key="filemover_Printfiles_filepath" value="./printfiles"/>
     *  <add key="filemover_Printfiles_type" value="filesystem"/>
     *  
     *  <add key="filemover_Archive_filepath" value="./archive"/>
     *  <add key="filemover_Archive_type" value="filesystem"/>
     * 
     *  <add key="filemover_Reports_address" value="192.168.1.16"/>
     *  <add key="filemover_Reports_port" value="21"/>
     *  <add key="filemover_Reports_type" value="ftp"/>
     *  
     *  <add key="filemover_Upload_address" value="192.168.1.16"/>
     *  <add key="filemover_Upload_port" value="22"/>
     *  <add key="filemover_Upload_type" value="sftp"/>
     *  
     *  <add key="filemover_testhttp_URL" value="http://localhost:50044//incoming.aspx"/>
     *  <add key="filemover_testhttp_content-type" value="multipart/form-data"/>   
     *  <add key="filemover_testhttp_type" value="http"/>   
     */

    public class FileMover
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(FileMover));
        public List<iFileMoverExporter> exporters;
        private Dictionary<string, string> settings;
        public int registeredExporters
        {
            get { return this.exporters.Count; }
        }
        string ExporterName = "filemover";

        /// <summary>
        /// Initializes a new instance of the <see cref="FileMover"/> class and retrieves exporters from the settings.
        /// </summary>
        /// <param name="settings">The settings.</param>
        public FileMover(Dictionary<string, string> settings)
        {
            ConfigurationSettings cSettings = new ConfigurationSettings();
            cSettings.LoadSettings(settings);
            this.exporters = getExporters(cSettings);
            this.settings = cSettings.Settings;
        }

        public FileMover(IXStreamPluginConfiguration settings)
        {
            this.exporters = getExporters(settings);
            this.settings = settings.Settings;
        }

        public FileMover(Dictionary<string, string> settings, string exportername)
        {
            if (!string.IsNullOrEmpty(exportername)) { this.ExporterName = exportername; }

            ConfigurationSettings cSettings = new ConfigurationSettings();
            cSettings.LoadSettings(settings);
            this.exporters = getExporters(cSettings);
            this.settings = cSettings.Settings;
        }

        /// <summary>
        /// A non-empty name replaces the "filemover" prefix used to select settings; it must be
        /// lowercase, since the prefix is compared with lowercased keys.
        /// </summary>
        public FileMover(IXStreamPluginConfiguration settings, string exportername)
        {
            if (!string.IsNullOrEmpty(exportername)) { this.ExporterName = exportername; }

            this.exporters = getExporters(settings);
            this.settings = settings.Settings;
        }

        /// <summary>
        /// This task does things asynchronously now so streams get disposed in this method before being done.
        /// Each exporter gets its own copy of the stream.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <param name="stream">The stream.</param>
        public void ExportFile(string filename, MemoryStream stream)
        {
            try
            {
                // Exporters run one after another; an exception from one stops the ones after it
                // and is rethrown.
                foreach (iFileMoverExporter e in exporters)
                {
                    // Create a reference stream because filemover can dispose of streams asynchronously
                    // so we don't want to send the origianl stream to dispose
                    stream.Seek(0, SeekOrigin.Begin);

                    // Each exporter reads its own copy starting at position 0, so one exporter
                    // moving or disposing the stream cannot affect the next.
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        stream.CopyTo(memoryStream);
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        e.ExportFile(filename, memoryStream);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Unable to perform an export", ex);
                throw;
            }
        }

        /// <summary>
        /// Exports the file.
        /// </summary>
        /// <param name="filename">Name of the file.</param>
        /// <param name="file">The file stream.</param>
        public void ExportFile(string filename, FileStream file)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The file is read from the start whatever its current position is.
                file.Seek(0, SeekOrigin.Begin);
                file.CopyTo(stream);
                stream.Seek(0, SeekOrigin.Begin);
                this.ExportFile(filename, stream);
            }
        }

        public void UpdateSettings(IXStreamPluginConfiguration settings)
        {
            // SequenceEqual compares the settings in their enumeration order, so the same settings
            // in a different order also cause a rebuild.
            if (!this.settings.SequenceEqual(settings.Settings))
            {
                this.exporters.Clear();
                this.exporters = this.getExporters(settings);
                this.settings = settings.Settings;
            }
        }

        private iFileMoverExporter ExporterFactoryMethod(string type, Dictionary<string, string> configKVpairs)
        {
            iFileMoverExporter exporter = null;
            switch (type)
            {
                case "filesystem": exporter = new LocalExporter(); break;
                case "sftp": exporter = new SftpExporter(); break;
                case "ftp": exporter = new FtpExporter(); break;
                case "email": exporter = new EmailExporter(); break;
                case "http": exporter = new HttpExporter(); break;
                case "s3": exporter = new AmazonS3Exporter(); break;
                // Type names must be lowercase and exact. An unknown type throws, and the caller
                // logs it and skips only that exporter.
                default: throw new Exception("Unable to find exporter type!");
            }

           exporter.UpdateSettings(configKVpairs);
           return exporter;
        }

        /// <summary>
        /// Get all exporters.
        /// </summary>
        /// <param name="settings">Specific settings by attribute type</param>
        /// <returns>List of String</returns>
        private List<iFileMoverExporter> getExporters(IXStreamPluginConfiguration settings)
        {
            List<iFileMoverExporter> exporters = new List<iFileMoverExporter>();

            try
            {
                Dictionary<string, Dictionary<string, string>> exporterGroups = new Dictionary<string, Dictionary<string, string>>();
                // convert to dictionary from keyvaluepair
                foreach (var kvp in settings.Settings.Where(kv => kv.Key.ToLower().StartsWith(string.Format("{0}_", ExporterName))))
                {
                    // The key must have the form prefix_name_setting; a third underscore cuts the
                    // setting name short, and a key with fewer parts is skipped.
                    string[] keyParts = kvp.Key.Split('_');
                    if (keyParts.Length < 3) { continue; }

                    // Keys that share the same middle part are grouped into one exporter;
                    // "filemover_Archive_type" and "filemover_Archive_filepath" form exporter
                    // "Archive".
                    if (!exporterGroups.ContainsKey(keyParts[1])) { exporterGroups.Add(keyParts[1], new Dictionary<string, string>()); }
                    // A repeated setting name within a group keeps the last value.
                    exporterGroups[keyParts[1]][keyParts[2]] = kvp.Value;
                }

                foreach (var group in exporterGroups)
                {
                    try
                    {
                        // A group without a "type" key throws here and is logged and skipped.
                        iFileMoverExporter export = ExporterFactoryMethod(group.Value["type"], group.Value);
                        export.name = group.Key;
                        exporters.Add(export);
                    }
                    catch (Exception exFactory)
                    {
                        _log.Error(string.Format("Unable to create exporter '{0}' because an error occurred: {1}", group.Key, exFactory.Message));
                    }
                }
            }
            catch (Exception ex) { _log.Error("A problem occurred when trying to instantiate exporters:" + ex.Message); }
            return exporters;
        }
    }
}
