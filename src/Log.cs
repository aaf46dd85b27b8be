/*
 * Appends timestamped lines to a plain text file and can trim it to its last 512 bytes. The path
 * defaults to XStream.log in the application base directory unless LogFile is set. Each write
 * opens the file for append with FileShare.None and closes it again, so another open of the file
 * at the same moment fails with an IOException.
 */
using System;
using System.IO;
using System.Web;

using LordeVan.Utilities.General;

namespace LordeVan.XStream.Library
{
    public static class Log
    {
        public enum LogEntryType
        {
            Information,
            Error
        }

        /// <summary>
        /// When null or empty, LogFile recomputes the default path; assigning null or "" brings the
        /// default back.
        /// </summary>
        static string strLogFile;

        public static string LogFile
        {
            get {
                if (string.IsNullOrEmpty(strLogFile))
                    strLogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XStream.log");
                return strLogFile;
            }
            set { strLogFile = value; }
        }

 

        public static void WriteToLog(string strMsg, LogEntryType letType, Exception err)
        {
 
            using (FileStream fs = new FileStream(Log.LogFile, FileMode.Append, FileAccess.Write, FileShare.None))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    // Writes the timestamp, the entry type name, the message and the exception
                    // text; a null exception adds nothing after the message.
                    sw.WriteLine(string.Format("{0} {1} {2} {3}", DateTime.Now.ToString("yyyyMMdd HH:mm:ss:ffff"), letType, strMsg, err));
                }
            }
        }
        
        public static void WriteToLog(string strMsg)
        {
            Log.WriteToLog(strMsg, Log.LogEntryType.Information, null);
        }
        
        /// <summary>
        /// Keeps only the last 512 bytes of the log. Seek throws when the file is shorter
        /// than 512 bytes.
        /// </summary>
        public static void TrimLog()
        {
            int intChars = 512;

            using (FileStream fs = new FileStream(Log.LogFile, FileMode.Open))
            {
                byte[] buffer = new byte[intChars];
                fs.Seek(-intChars, SeekOrigin.End);
                fs.Read(buffer, 0, intChars);

                // The saved tail is written over the start of the file, now cut to 512 bytes.
                fs.SetLength(intChars);

                fs.Seek(0, SeekOrigin.Begin);
                fs.Write(buffer, 0, intChars);
            }
        }
    }
}
