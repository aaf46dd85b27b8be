namespace LordeVan.XStream.Library
{
    /// <summary>
    /// This enumeration defines whether to load only plugins for managing the export queue or all export engine plugins.
    /// </summary>
    public enum PluginLoadType
    {
        /// <summary>
        /// This indicates that all of the IImportExportPlugins should be loaded.
        /// </summary>
        LoadAllPlugins,
        /// <summary>
        /// This indicates that only the plugins that are associated with an Import/Export type that has been configured to end up in the queue should be loaded.
        /// </summary>
        LoadExportQueue,
        /// <summary>
        /// This indicates that only the plugins that are associated with an Import/Export type that has been configured to process in the export engine and should be loaded.
        /// </summary>
        LoadExportAll
    }
}
