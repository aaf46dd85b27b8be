/*
 * Runs file mover tasks end to end. Each test builds its settings as a flat list of names and
 * values and turns them into settings XML. It then runs the task through the recurring-task
 * helpers, or sets up a FileMoverTool, SftpTool or FileMover directly. Afterwards it checks what
 * landed on local disk, on the loopback FTP and SFTP servers, in the HTTP receiver's folders, in
 * an S3 bucket or in tblmailoutbox. Every file and folder a test creates carries the per-test id,
 * which lets Dispose remove exactly that test's leftovers. Bad settings surface as exceptions from
 * BatchContactHost's constructor, and failed runs as the schedule's result text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    [Collection("Database")]
    public class FileMoverTests : IDisposable
    {
        /// <summary>
        /// The FTP and SFTP accounts share this home: a file written to in/ here is read through
        /// either protocol, and an FTPPath or SFTPPath of out lands in out/.
        /// </summary>
        private const string Home = "/srv/xstream";
        private const string HttpRoot = "/srv/xstream-http";
        /// <summary>
        /// Flattened name-value pairs that are appended to a settings list; the FTP and SFTP sets
        /// differ only in their port.
        /// </summary>
        private static readonly string[] Ftp = { "SourceHost", "127.0.0.1", "SourcePort", "2121", "SourceUsername", "xstream", "SourcePassword", "xstream" };
        private static readonly string[] Sftp = { "SourceHost", "127.0.0.1", "SourcePort", "2222", "SourceUsername", "xstream", "SourcePassword", "xstream" };

        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own id for file names, folder
        /// names and e-mail addresses.
        /// </summary>
        private readonly string id = Guid.NewGuid().ToString("N");
        private readonly DatabaseFixture db;

        public FileMoverTests(DatabaseFixture db)
        {
            this.db = db;
            db.Use();
        }

        public void Dispose()
        {
            // Only names starting with the id are removed, so files from other tests on the shared
            // servers stay.
            foreach (string file in new[] { "in", "out" }.SelectMany(d => Directory.GetFiles(Path.Combine(Home, d), id + "*")))
            {
                File.Delete(file);
            }
            // Matches this test's fm-src-, fm-dst- and fm-tool- folders, plus the receiver folder
            // named after the id.
            foreach (string dir in Directory.GetDirectories(Path.GetTempPath(), "fm-*-" + id).Concat(Directory.GetDirectories(HttpRoot, id)))
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>Binary: every byte value; text: UTF-8 text with line ends and non-ASCII letters.</summary>
        private static byte[] Content(bool binary)
        {
            // The binary case gives 260 bytes: 0 to 255, then a UTF-8 byte-order mark and 0xFF, so
            // any text conversion on the way would change the content.
            return binary ? Enumerable.Range(0, 256).Select(i => (byte)i).Concat(new byte[] { 0xEF, 0xBB, 0xBF, 0xFF }).ToArray()
                          : Encoding.UTF8.GetBytes("Grüße aus XStream\r\nzweite Zeile: ½ €\n");
        }

        private static string Xml(IEnumerable<string> pairs)
        {
            // Pairs alternate name and value; for example, "SourceType", "FileSystem" is one
            // setting.
            return RecurringTaskTests.SettingsXml(pairs.ToArray());
        }

        /// <summary>
        /// Runs a recurring FileMover task (ExportType 18) through HostBatchProvider as the start does and
        /// returns its schedule's LastResult: null after a good run (NextRun moved on), else the error.
        /// </summary>
        private string Run(IEnumerable<string> settings)
        {
            Tuple<bool, string> outcome = RecurringTaskTests.Outcome(db, RecurringTaskTests.RunTask(db, (int)ActionTypes.FileMover, null, settings.ToArray()));
            // A run counts as good exactly when it left no error text; a mismatch here means the
            // schedule's state and its result disagree.
            Assert.Equal(outcome.Item2 == null, outcome.Item1);
            return outcome.Item2;
        }

        private static string[] TreatAs(bool binary)
        {
            // bool.ToString gives "True" or "False", so the setting value arrives capitalised.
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
            // keep.txt does not match *.dat, so it must stay in the source and must not be copied.
            File.WriteAllText(Path.Combine(src, "keep.txt"), "not matched");

            Assert.Null(Run(new[] { "SourceType", "FileSystem", "DestinationType", "FileSystem", "SourcePath", src,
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

            // A comma-separated DestinationType sends each file to every listed destination; here
            // no FilenamePattern is set and only the one file exists.
            Assert.Null(Run(new[] { "SourceType", "FileSystem", "DestinationType", "FTP, FileSystem", "SourcePath", src,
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
            // Written straight into the account's in/ folder so the FTP source finds it.
            File.WriteAllBytes(Path.Combine(Home, "in", id + ".bin"), Content(binary));

            // The pattern limits the run to this test's file; the source connection settings come
            // from the Ftp pairs appended at the end.
            Assert.Null(Run(new[] { "SourceType", "FTP", "DestinationType", "SFTP", "SourcePath", "in",
                                                         "FilenamePattern", id + "*", "DeleteSourceFile", "false",
                                                         "SFTPHost", "127.0.0.1", "SFTPPort", "2222", "SFTPUsername", "xstream",
                                                         "SFTPPassword", "xstream", "SFTPPath", "out" }.Concat(Ftp).Concat(TreatAs(binary))));

            Assert.Equal(Content(binary), File.ReadAllBytes(Path.Combine(Home, "out", id + ".bin")));
            Assert.True(File.Exists(Path.Combine(Home, "in", id + ".bin")));
        }

        [Theory]
        [InlineData(true, "application/octet-stream")]
        [InlineData(false, null)]
        public void SftpToFtpAndHttp(bool binary, string contentType)
        {
            File.WriteAllBytes(Path.Combine(Home, "in", id + ".bin"), Content(binary));
            // The HTTP URI ends in the id, so the receiver keeps this test's requests in their own
            // folder, with files numbered from 000001.
            List<string> settings = new List<string> { "SourceType", "SFTP", "DestinationType", "FTP, HTTP", "SourcePath", "in",
                                                       "FilenamePattern", id + ".*", "FTPHost", "127.0.0.1", "FTPPort", "2121",
                                                       "FTPUsername", "xstream", "FTPPassword", "xstream", "FTPPath", "out",
                                                       "HTTPURI", "http://127.0.0.1:8090/" + id };
            // When no content type is set, the receiver is expected to see
            // application/x-www-form-urlencoded.
            if (contentType != null)
            {
                settings.AddRange(new[] { "HTTPContentType", contentType });
            }

            Assert.Null(Run(settings.Concat(Sftp).Concat(TreatAs(binary))));

            Assert.Equal(Content(binary), File.ReadAllBytes(Path.Combine(Home, "out", id + ".bin")));
            Assert.Equal(Content(binary), File.ReadAllBytes(Path.Combine(HttpRoot, id, "000001.body")));
            Assert.Equal(contentType ?? "application/x-www-form-urlencoded", File.ReadAllText(Path.Combine(HttpRoot, id, "000001.type")));
            // DeleteSourceFile is absent here, and the SFTP source file is expected to be gone
            // after a good run.
            Assert.False(File.Exists(Path.Combine(Home, "in", id + ".bin")));
        }

        /// <summary>A library caller changing HttpContentType after setup changes what is sent, not where.</summary>
        [Fact]
        public void HttpContentTypePropertyReachesTheHttpExporter()
        {
            using (FileMoverTool tool = new FileMoverTool())
            {
                // The host object is built only to set the tool up from the XML, and is then
                // discarded.
                new BatchContactHost(tool, (int)ActionTypes.FileMover,
                                     Xml(new[] { "SourceType", "FileSystem", "DestinationType", "HTTP", "HTTPURI", "http://127.0.0.1:8090/" + id }));
                // Set after setup, so the change must still reach the exporter that setup created.
                tool.HttpContentType = "text/csv";

                // Calls the tool directly, without a scheduled run, to send one buffer under the
                // name a.csv.
                tool.SendFileData(Content(false), "a.csv");
            }

            Assert.Equal(Content(false), File.ReadAllBytes(Path.Combine(HttpRoot, id, "000001.body")));
            Assert.Equal("text/csv", File.ReadAllText(Path.Combine(HttpRoot, id, "000001.type")));
        }

        /// <summary>
        /// Cases: FTP|SFTP is rejected because the pipe is not the list separator; HTTP is a valid
        /// destination but not a valid source; a FileSystem plus HTTP destination without HTTPURI
        /// fails the URI check.
        /// </summary>
        [Theory]
        [InlineData(new[] { "DestinationType", "FileSystem" }, "Required X Stream Definition setting not provided: SourceType")]
        [InlineData(new[] { "SourceType", "FileSystem" }, "Required X Stream Definition setting not provided: DestinationType")]
        [InlineData(new[] { "SourceType", "Disk", "DestinationType", "FileSystem" }, "Invalid value for SourceType setting: 'Disk'.")]
        [InlineData(new[] { "SourceType", "FileSystem", "DestinationType", "FTP|SFTP" }, "Invalid value for DestinationType setting: 'FTP|SFTP'.")]
        [InlineData(new[] { "SourceType", "HTTP", "DestinationType", "FileSystem" }, "Unsupported file source type")]
        [InlineData(new[] { "SourceType", "FileSystem", "DestinationType", "FileSystem, HTTP" }, "HttpUri setting is invalid")]
        public void BadSettingsStopTheTask(string[] settings, string message)
        {
            // Validation runs while BatchContactHost is being constructed; ThrowsAny accepts any
            // exception type, so only the exact message is checked.
            Exception ex = Assert.ThrowsAny<Exception>(() => new BatchContactHost(new FileMoverTool(), (int)ActionTypes.FileMover, Xml(settings)));
            Assert.Equal(message, ex.Message);
        }

        /// <summary>
        /// A missing or non-numeric port, such as x, falls back to 22 for SFTP and 21 for FTP; a
        /// numeric one, such as 2121, is used as given.
        /// </summary>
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
            // SrcPort is read after disposal; the value checked is the one setup chose.
            Assert.Equal(expected, tool.SrcPort);
        }

        /// <summary>
        /// A second run to the same SFTP file replaces it only when SFTPAllowOverWrite says so; a refused
        /// file stays at the source, the run records the error and the error e-mail is queued.
        /// </summary>
        [Theory]
        [InlineData(null, false)]
        [InlineData("true", true)]
        public void SftpDestinationOverwritesOnlyWhenAllowed(string allow, bool replaced)
        {
            string src = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fm-src-" + id)).FullName;
            // Failure e-mail goes to an address made from the id, so the count at the end sees
            // only this test's mail.
            List<string> settings = new List<string> { "SourceType", "FileSystem", "DestinationType", "SFTP", "SourcePath", src,
                                                       "SFTPHost", "127.0.0.1", "SFTPPort", "2222", "SFTPUsername", "xstream",
                                                       "SFTPPassword", "xstream", "SFTPPath", "out",
                                                       "ERROREMAILHANDLING_EmailAddressList", id + "@example.com",
                                                       "ERROREMAILHANDLING_FromEmail", "xstream@example.com", "ERROREMAILHANDLING_EmailFromName", "X Stream",
                                                       "ERROREMAILHANDLING_Subject", "File mover failed", "ERROREMAILHANDLING_Body", "Failed:",
                                                       "ERROREMAILHANDLING_SecondsBeforeResending", "60", "ERROREMAILHANDLING_MaxEmails", "5" };
            if (allow != null)
            {
                settings.AddRange(new[] { "SFTPAllowOverWrite", allow });
            }
            // The first run creates out/<id>.txt; the second brings a file of the same name with
            // new content.
            File.WriteAllText(Path.Combine(src, id + ".txt"), "old");
            Assert.Null(Run(settings));
            File.WriteAllText(Path.Combine(src, id + ".txt"), "new");

            string result = Run(settings);

            // Without SFTPAllowOverWrite, the second run fails with this message and the first
            // file's content stays on the server.
            Assert.Equal(replaced ? null : "SFTP file out/" + id + ".txt on 127.0.0.1:2222 already exists and may not be overwritten.", result);
            Assert.Equal(replaced ? "new" : "old", File.ReadAllText(Path.Combine(Home, "out", id + ".txt")));
            // The source file disappears only after it was delivered; a refused file stays for a
            // later run.
            Assert.Equal(!replaced, File.Exists(Path.Combine(src, id + ".txt")));
            Assert.Equal(replaced ? 0 : 1, db.Query("SELECT 1 FROM tblmailoutbox WHERE toemail = @p0", id + "@example.com").Rows.Count);
        }

        /// <summary>SftpTool downloads the matching files; without a Port setting it goes to port 22, and a refused login is its result.</summary>
        [Fact]
        public void SftpToolDownloadsTheMatchingFilesAndNamesTheServerItCannotReach()
        {
            File.WriteAllBytes(Path.Combine(Home, "in", id + ".bin"), Content(true));
            // Ends in / because the downloaded file's path below is made by plain concatenation.
            string local = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fm-tool-" + id)).FullName + "/";
            SftpTool tool = new SftpTool();
            foreach (string[] pair in new[] { new[] { "HostName", "127.0.0.1" }, new[] { "Username", "xstream" }, new[] { "Password", "xstream" },
                                              new[] { "Port", "2222" }, new[] { "FilenamePattern", id + "*" }, new[] { "LocalDirectory", local }, new[] { "RemoteDirectory", "in/" } })
            {
                // Settings are written into the configuration and take effect only when
                // UpdateSettings runs.
                tool.Configuration.Settings[pair[0]] = pair[1];
            }
            tool.UpdateSettings();
            // ExportAll returns null after a good download and an error message otherwise.
            Assert.Null(tool.ExportAll());
            Assert.Equal(Content(true), File.ReadAllBytes(local + id + ".bin"));

            // With Port removed, the tool uses port 22, which the expected message names.
            tool.Configuration.Settings.Remove("Port");
            tool.Configuration.Settings["Password"] = "wrong";
            tool.UpdateSettings();
            Assert.Equal("SFTP connect to 127.0.0.1:22 failed; nothing was downloaded.", tool.ExportAll());
        }

        /// <summary>The FileMover API with an s3, an email and an sftp exporter, as a plugin would call it.</summary>
        [Fact]
        public void FileMoverPutsTheFileInTheBucketAndTheMailOutbox()
        {
            // The mover's settings name no endpoint, so this variable points S3 clients that
            // honour it at the loopback server.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:5000");
            // The name has 20 characters: xstream-, then 12 lower-case hex digits. That fits S3
            // bucket naming rules and is unique per test.
            string bucket = "xstream-" + id.Substring(0, 12);
            // Path-style addressing keeps the bucket in the URL path, which a bare IP endpoint
            // needs.
            AmazonS3Config config = new AmazonS3Config { ServiceURL = "http://127.0.0.1:5000", ForcePathStyle = true };
            using (AmazonS3Client s3 = new AmazonS3Client("test", "test", config))
            {
                s3.PutBucket(bucket);
                // Keys follow the form filemover_<name>_<setting>; each name groups one exporter,
                // and its type setting picks s3, email or sftp.
                FileMover mover = new FileMover(new Dictionary<string, string>
                {
                    { "filemover_Bucket_type", "s3" }, { "filemover_Bucket_accesskey", "test" }, { "filemover_Bucket_secretkey", "test" },
                    { "filemover_Bucket_bucketname", bucket }, { "filemover_Bucket_filepath", "drop" }, { "filemover_Bucket_origin", "xstream" },
                    { "filemover_Mail_type", "email" }, { "filemover_Mail_toemail", id + "@example.com" }, { "filemover_Mail_subject", "File" },
                    { "filemover_Mail_body", "Attached" }, { "filemover_Mail_fromemail", "xstream@example.com" }, { "filemover_Mail_fromname", "X Stream" },
                    { "filemover_Sftp_type", "sftp" }, { "filemover_Sftp_address", "127.0.0.1" }, { "filemover_Sftp_port", "2222" },
                    { "filemover_Sftp_username", "xstream" }, { "filemover_Sftp_password", "xstream" }, { "filemover_Sftp_path", "out" }
                });

                mover.ExportFile("a.bin", new MemoryStream(Content(true)));
                Assert.Equal(Content(true), File.ReadAllBytes(Path.Combine(Home, "out", "a.bin")));
                // a.bin does not start with the id, so Dispose would not remove it.
                File.Delete(Path.Combine(Home, "out", "a.bin"));

                using (var obj = s3.GetObject(bucket, "drop/a.bin"))
                using (MemoryStream body = new MemoryStream())
                {
                    obj.ResponseStream.CopyTo(body);
                    Assert.Equal(Content(true), body.ToArray());
                    // The origin setting arrives as object metadata under the same name.
                    Assert.Equal("xstream", obj.Metadata["origin"]);
                }
            }
            var mail = db.Query("SELECT subject, attachment, attachmentfilename, ccemailaddress FROM tblmailoutbox WHERE toemail = @p0", id + "@example.com");
            Assert.Single(mail.Rows);
            Assert.Equal(Content(true), (byte[])mail.Rows[0]["attachment"]);
            Assert.Equal("a.bin", mail.Rows[0]["attachmentfilename"]);
            // No CC address was set, and it is stored as an empty string, not NULL.
            Assert.Equal("", mail.Rows[0]["ccemailaddress"]);
        }
    }
}
