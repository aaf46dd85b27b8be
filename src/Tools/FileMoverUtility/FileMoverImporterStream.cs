using System.IO;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    /// <summary>
    /// One imported file: its name and its content.
    /// </summary>
    public class FileMoverImporterStream
    {
        public string fileName { get; set; }

        public Stream data { get; set; }
    }
}
