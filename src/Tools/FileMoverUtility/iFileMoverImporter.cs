/*
 * Contract for a file mover source: it takes string settings, then reads one named file or every
 * file that matches a search expression.
 */
using System.Collections.Generic;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    internal interface iFileMoverImporter
    {
        void UpdateSettings(Dictionary<string, string> settings);

        System.IO.Stream ImportFile(string filename);

        List<FileMoverImporterStream> ImportFiles(string searchExpression);
    }
}
