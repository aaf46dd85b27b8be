using System.Diagnostics;

namespace LordeVan.XStream.Library
{
    public static class DiagnosticUtility
    {
        /// <summary>
        /// Converts the working set to whole megabytes. For example, 157286400 bytes / 1048576 =
        /// 150. Values past int range are not guarded.
        /// </summary>
        public static int GetTrueMemoryForProcess(Process checkProcess)
        {
            if (checkProcess != null)
            {
                return (int)(checkProcess.WorkingSet64 / 1048576f);
            }

            // If no process is defined, then return zero...
            return 0;
        }

    }
}
