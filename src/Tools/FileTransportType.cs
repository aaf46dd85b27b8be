using System;

namespace LordeVan.XStream.Library.Tools
{
    /// <summary>
    /// This enumeration defines the different methods that are available for transporting files. 
    /// </summary>
    [Flags]
    public enum FileTransportType
    {
        /// <summary>
        /// This indicates that the transfer will utilize a mapped file system path
        /// </summary>
        FileSystem = 0x01,
        /// <summary>
        /// This indicates that the transfer will utilize an FTP connection
        /// </summary>
        FTP = 0x02,
        /// <summary>
        /// This indicates that the transfer will utilize an SFTP connection
        /// </summary>
        SFTP = 0x04,
        /// <summary>
        /// This indicates that the transfer will utilize an HTTP web call
        /// </summary>
        HTTP = 0x08,
    }
}
