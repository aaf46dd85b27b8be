namespace LordeVan.XStream.Library
{
    /// <summary>
    /// This interface defines the structure of batch contact exports which are used to build batches.
    /// </summary>
    public interface IBatchContact
    {
        /// <summary>
        /// This method is responsible for making sure that the exports are properly configured and will processing properly.
        /// </summary>
        void UpdateSettings();
        /// <summary>
        /// This method is responsible for returning all of the appropriate data.
        /// </summary>
        /// <returns></returns>
        string ExportAll();
        /// <summary>
        /// This property make sure that a Configuration Settings object is passed back to the plugin when called, otherwise null configuration error will be thrown.
        /// </summary>
        ConfigurationSettings Configuration { get; }
    }
}
