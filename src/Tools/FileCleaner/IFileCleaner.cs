
namespace LordeVan.XStream.Library.Tools.FileCleaner
{
    /// <summary>
    /// Defines the interface to perform cleanup against a folder path.
    /// </summary>
    public interface IFileCleaner
    {
        /// <summary>
        /// Defines the skeleton method to perform the cleanup. This the overall process for the Cleaner.
        /// </summary>
        void cleanFiles();
    }
}
