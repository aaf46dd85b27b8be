using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Amazon.S3;
using LordeVan.XStream.Library;
using LordeVan.XStream.Library.Tools;
using Xunit;

namespace XStream.Tests
{
    /// <summary>
    /// File mover tasks (ExportType 18) as the host runs them, against the loopback servers of
    /// stubs/servers.sh: FTP 2121, SFTP 2222 (account xstream, home /srv/xstream with in/ and out/),
    /// S3 5000, HTTP receiver 8090 (bodies under /srv/xstream-http).
    /// </summary>
    public class FileMoverTests
    {
        private const string Home = "/srv/xstream";
        private const string HttpRoot = "/srv/xstream-http";
        private static readonly string[] Ftp = { "SourceHost", "127.0.0.1", "SourcePort", "2121", "SourceUsername", "xstream", "SourcePassword", "xstream" };
        private static readonly string[] Sftp = { "SourceHost", "127.0.0.1", "SourcePort", "2222", "SourceUsername", "xstream", "SourcePassword", "xstream" };

        private readonly string id = Guid.NewGuid().ToString("N");

        /// <summary>Binary: every byte value; text: UTF-8 text with line ends and non-ASCII letters.</summary>
        private static byte[] Content(bool binary)
        {
            return binary ? Enumerable.Range(0, 256).Select(i => (byte)i).Concat(new byte[] { 0xEF, 0xBB, 0xBF, 0xFF }).ToArray()
                          : Encoding.UTF8.GetBytes("Grüße aus XStream\r\nzweite Zeile: ½ €\n");
        }

        private static string Xml(IEnumerable<string> pairs)
        {
            string[] p = pairs.ToArray();
            StringBuilder xml = new StringBuilder("<appSettings>");
            for (int i = 0; i < p.Length; i += 2)
            {
                xml.AppendFormat("<add key=\"{0}\" value=\"{1}\"/>", p[i], SecurityElement.Escape(p[i + 1]));
            }
            return xml.Append("</appSettings>").ToString();
        }

        /// <summary>Builds the task as HostBatchProvider does for ExportType 18 and runs it.</summary>
        private static string Run(FileMoverTool tool, IEnumerable<string> settings, Action<FileMoverTool> afterSetup = null)
        {
            BatchContactHost host = new BatchContactHost(tool, (int)ActionTypes.FileMover, Xml(settings));
            afterSetup?.Invoke(tool);
            return host.ExportAll(null);
        }

        private static string[] TreatAs(bool binary)
        {
            return new[] { "SourceTreatAsBinary", binary.ToString() };
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FileSystemToFileSystemMovesMatchingFiles(bool binary)
        {
            string src = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fm-src-" + id)).FullName;
            string dst = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fm-dst-" + id)).FullName;
            File.WriteAllBytes(Path.Combine(src, "a.dat"), Content(binary));
            File.WriteAllText(Path.Combine(src, "keep.txt"), "not matched");

            Assert.Null(Run(new FileMoverTool(), new[] { "SourceType", "FileSystem", "DestinationType", "FileSystem", "SourcePath", src,
                                                         "FileSystemPath", dst, "FilenamePattern", "*.dat" }.Concat(TreatAs(binary))));

            Assert.Equal(Content(binary), File.ReadAllBytes(Path.Combine(dst, "a.dat")));
            Assert.False(File.Exists(Path.Combine(src, "a.dat")));   // DeleteSourceFile missing: deleted
            Assert.True(File.Exists(Path.Combine(src, "keep.txt")));
            Assert.False(File.Exists(Path.Combine(dst, "keep.txt")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FileSystemToFtpAndFileSystemFlagsDeleteSource(bool binary)
        {
            string src = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fm-src-" + id)).FullName;
            string dst = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fm-dst-" + id)).FullName;
            File.WriteAllBytes(Path.Combine(src, id + ".bin"), Content(binary));

            Assert.Null(Run(new FileMoverTool(), new[] { "SourceType", "FileSystem", "DestinationType", "FTP, FileSystem", "SourcePath", src,
                                                         "DeleteSourceFile", "true", "FileSystemPath", dst,
                                                         "FTPHost", "127.0.0.1", "FTPPort", "2121", "FTPUsername", "xstream",
                                                         "FTPPassword", "xstream", "FTPPath", "out" }.Concat(TreatAs(binary))));

            Assert.Equal(Content(binary), File.ReadAllBytes(Path.Combine(Home, "out", id + ".bin")));
            Assert.Equal(Content(binary), File.ReadAllBytes(Path.Combine(dst, id + ".bin")));
            Assert.False(File.Exists(Path.Combine(src, id + ".bin")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FtpToSftpKeepsSourceWhenDeleteIsOff(bool binary)
        {
            File.WriteAllBytes(Path.Combine(Home, "in", id + ".bin"), Content(binary));

            Assert.Null(Run(new FileMoverTool(), new[] { "SourceType", "FTP", "DestinationType", "SFTP", "SourcePath", "in",
                                                         "FilenamePattern", id + "*", "DeleteSourceFile", "false",
                                                         "SFTPHost", "127.0.0.1", "SFTPPort", "2222", "SFTPUsername", "xstream",
                                                         "SFTPPassword", "xstream", "SFTPPath", "out" }.Concat(Ftp).Concat(TreatAs(binary))));

            Assert.Equal(Content(binary), File.ReadAllBytes(Path.Combine(Home, "out", id + ".bin")));
            Assert.True(File.Exists(Path.Combine(Home, "in", id + ".bin")));
            File.Delete(Path.Combine(Home, "in", id + ".bin"));
        }

        /// <summary>
        /// Binary: the HttpContentType property set after setup reaches the HTTP exporter (and leaves its
        /// URL alone); text: the default content type.
        /// </summary>
        [Theory]
        [InlineData(true, "application/octet-stream")]
        [InlineData(false, "application/x-www-form-urlencoded")]
        public void SftpToFtpAndHttp(bool binary, string contentType)
        {
            File.WriteAllBytes(Path.Combine(Home, "in", id + ".bin"), Content(binary));

            Assert.Null(Run(new FileMoverTool(), new[] { "SourceType", "SFTP", "DestinationType", "FTP, HTTP", "SourcePath", "in",
                                                         "FilenamePattern", id + ".*", "FTPHost", "127.0.0.1", "FTPPort", "2121",
                                                         "FTPUsername", "xstream", "FTPPassword", "xstream", "FTPPath", "out",
                                                         "HTTPURI", "http://127.0.0.1:8090/" + id }.Concat(Sftp).Concat(TreatAs(binary)),
                            tool => { if (binary) tool.HttpContentType = contentType; }));

            Assert.Equal(Content(binary), File.ReadAllBytes(Path.Combine(Home, "out", id + ".bin")));
            Assert.Equal(Content(binary), File.ReadAllBytes(Path.Combine(HttpRoot, id, "000001.body")));
            Assert.Equal(contentType, File.ReadAllText(Path.Combine(HttpRoot, id, "000001.type")));
            Assert.False(File.Exists(Path.Combine(Home, "in", id + ".bin")));
        }

        [Theory]
        [InlineData(new[] { "DestinationType", "FileSystem" }, "Required X Stream Definition setting not provided: SourceType")]
        [InlineData(new[] { "SourceType", "FileSystem" }, "Required X Stream Definition setting not provided: DestinationType")]
        [InlineData(new[] { "SourceType", "Disk", "DestinationType", "FileSystem" }, "Invalid value for SourceType setting: 'Disk'.")]
        [InlineData(new[] { "SourceType", "FileSystem", "DestinationType", "FTP|SFTP" }, "Invalid value for DestinationType setting: 'FTP|SFTP'.")]
        [InlineData(new[] { "SourceType", "HTTP", "DestinationType", "FileSystem" }, "Unsupported file source type")]
        [InlineData(new[] { "SourceType", "FileSystem", "DestinationType", "FileSystem, HTTP" }, "HttpUri setting is invalid")]
        public void BadSettingsStopTheTask(string[] settings, string message)
        {
            Exception ex = Assert.ThrowsAny<Exception>(() => Run(new FileMoverTool(), settings));
            Assert.Equal(message, ex.Message);
        }

        [Theory]
        [InlineData("SFTP", null, 22)]
        [InlineData("FTP", null, 21)]
        [InlineData("SFTP", "x", 22)]
        [InlineData("FTP", "2121", 2121)]
        public void SourcePortDefaultsToTheSourceProtocolsPort(string source, string port, int expected)
        {
            FileMoverTool tool = new FileMoverTool();
            List<string> settings = new List<string> { "SourceType", source, "DestinationType", "FileSystem", "SourceHost", "127.0.0.1",
                                                        "SourceUsername", "nobody", "SourcePassword", "x", "SourceConnectTimeout", "500" };
            if (port != null)
            {
                settings.AddRange(new[] { "SourcePort", port });
            }
            using (tool)
            {
                new BatchContactHost(tool, (int)ActionTypes.FileMover, Xml(settings));
            }
            Assert.Equal(expected, tool.SrcPort);
        }

        /// <summary>
        /// A second run to the same SFTP file replaces it only when SFTPAllowOverWrite says so; a refused
        /// file stays at the source.
        /// </summary>
        [Theory]
        [InlineData(null, false)]
        [InlineData("true", true)]
        public void SftpDestinationOverwritesOnlyWhenAllowed(string allow, bool replaced)
        {
            string src = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fm-src-" + id)).FullName;
            List<string> settings = new List<string> { "SourceType", "FileSystem", "DestinationType", "SFTP", "SourcePath", src,
                                                       "SFTPHost", "127.0.0.1", "SFTPPort", "2222", "SFTPUsername", "xstream",
                                                       "SFTPPassword", "xstream", "SFTPPath", "out" };
            if (allow != null)
            {
                settings.AddRange(new[] { "SFTPAllowOverWrite", allow });
            }
            File.WriteAllText(Path.Combine(src, id + ".txt"), "old");
            Assert.Null(Run(new FileMoverTool(), settings));
            File.WriteAllText(Path.Combine(src, id + ".txt"), "new");

            if (replaced)
            {
                Assert.Null(Run(new FileMoverTool(), settings));
            }
            else
            {
                Assert.Throws<IOException>(() => Run(new FileMoverTool(), settings));
            }

            Assert.Equal(replaced ? "new" : "old", File.ReadAllText(Path.Combine(Home, "out", id + ".txt")));
            Assert.Equal(!replaced, File.Exists(Path.Combine(src, id + ".txt")));
        }

        [Fact]
        public void FileMoverPutsTheFileIntoTheS3BucketWithMetadata()
        {
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:5000");
            string bucket = "xstream-" + id.Substring(0, 12);
            AmazonS3Config config = new AmazonS3Config { ServiceURL = "http://127.0.0.1:5000", ForcePathStyle = true };
            using (AmazonS3Client s3 = new AmazonS3Client("test", "test", config))
            {
                s3.PutBucket(bucket);
                FileMover mover = new FileMover(new Dictionary<string, string>
                {
                    { "filemover_Bucket_type", "s3" }, { "filemover_Bucket_accesskey", "test" }, { "filemover_Bucket_secretkey", "test" },
                    { "filemover_Bucket_bucketname", bucket }, { "filemover_Bucket_filepath", "drop" }, { "filemover_Bucket_origin", "xstream" }
                });

                mover.ExportFile("a.bin", new MemoryStream(Content(true)));

                using (var obj = s3.GetObject(bucket, "drop/a.bin"))
                using (MemoryStream body = new MemoryStream())
                {
                    obj.ResponseStream.CopyTo(body);
                    Assert.Equal(Content(true), body.ToArray());
                    Assert.Equal("xstream", obj.Metadata["origin"]);
                }
            }
        }
    }
}
