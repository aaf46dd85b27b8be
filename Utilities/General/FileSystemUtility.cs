using System.IO;

namespace LordeVan.Utilities.General
{
    /// <summary>
    /// Reads local files whole.
    /// </summary>
    public static class FileSystemUtility
    {
        /// <summary>
        /// Reads the file as text: a byte order mark picks the encoding, otherwise UTF-8.
        /// </summary>
        public static string ReadEntireFile(string path)
        {
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Reads the file's bytes as they are.
        /// </summary>
        public static byte[] ReadEntireFileBytes(string path)
        {
            return File.ReadAllBytes(path);
        }
    }
}
