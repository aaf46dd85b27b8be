/*
 * Checks two library utilities against real files: trimming the log file must keep only its final
 * 512 bytes, and loading custom app settings must rewrite CustomSettings.config in the application
 * base directory even while the current directory points elsewhere. Malformed settings XML must
 * leave the existing file untouched. Each test puts back the process-wide state it changes
 * (Log.LogFile, the current directory) in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using LordeVan.XStream.Library;
using Xunit;

namespace XStream.Tests
{
    // In the database collection so that no other test runs while the process's current directory is moved.
    [Collection("Database")]
    public class MiscTests
    {
        [Fact]
        public void TrimLogKeepsTheLast512Bytes()
        {
            string file = Path.GetTempFileName();
            // Bytes run 0..250 and repeat, so the tail differs from the head: the last 512 start
            // at index 1488, whose value is 1488 % 251 = 233, while the file starts at 0. A trim
            // that kept the first 512 bytes would fail the comparison.
            byte[] data = Enumerable.Range(0, 2000).Select(i => (byte)(i % 251)).ToArray();
            File.WriteAllBytes(file, data);
            Log.LogFile = file;
            try
            {
                Log.TrimLog();
                Assert.Equal(data.Skip(data.Length - 512).ToArray(), File.ReadAllBytes(file));
            }
            finally
            {
                // Cleared before deleting the file so later logging in the same process doesn't
                // target a deleted temp file.
                Log.LogFile = null;
                File.Delete(file);
            }
        }

        [Fact]
        public void LoadCustomAppSettingsReplacesTheFileInTheBaseDirectory()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CustomSettings.config");
            string current = Environment.CurrentDirectory;
            // The current directory is moved to an empty temp folder, so a path resolved against
            // it instead of the base directory would miss the file and the assertions would fail.
            string elsewhere = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(file, "<appSettings><add key=\"Stale\" value=\"1\" /></appSettings>");
            Environment.CurrentDirectory = elsewhere;
            try
            {
                // A bad payload leaves the file as it was.
                Assert.ThrowsAny<XmlException>(() => GeneralUtility.LoadCustomAppSettings("<appSettings>"));
                // The stale key is still present, so the file was not truncated or partly written
                // before the parse error.
                Assert.Contains("Stale", File.ReadAllText(file));

                GeneralUtility.LoadCustomAppSettings("<appSettings><add key=\"Fresh\" value=\"2\" /></appSettings>");
                Assert.Contains("Fresh", File.ReadAllText(file));
            }
            finally
            {
                Environment.CurrentDirectory = current;
                File.Delete(file);
                Directory.Delete(elsewhere, true);
            }
        }
    }
}
