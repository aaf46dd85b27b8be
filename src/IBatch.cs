using System.Data;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// This interface defines the structure of batches allowing them to be processed through a central processing object.
    /// </summary>
    internal interface IBatch
    {
        /// <summary>
        /// This method is responsible for making sure that the exports are properly configured and will processing properly.
        /// </summary>
        void UpdateSettings();
        /// <summary>
        /// This method is responsible for processing the various exports.
        /// </summary>
        void Process(DataRow rowBatch);
        /// <summary>
        /// This property make sure that a Configuration Settings 
        /// object is passed back to the plugin when called.
        /// </summary>
        ConfigurationSettings Configuration { get; }
    }
}
