/*
 * Drives the plugin host end to end with the built example plugin DLL and the shared database
 * fixture. A DLL is imported into tblxs_plugin, then its batch plugin runs through recurring tasks
 * and its queue plugin through Exporter on a named thread. Enqueue, Export and Entry form the
 * queue path: insert a tblqueue row with ActionType 12, export it, then read back completed,
 * success and lastresult. Other tests cover reimport updates, validation of stored bytes, refusal
 * of a plugin of the wrong kind, error email throttling, concurrent registration and the web
 * service host.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using LordeVan.XStream.Interfaces;
using LordeVan.XStream.Library;
using Xunit;

namespace XStream.Tests
{
    [Collection("Database")]
    public class PluginTests
    {
        private static readonly string ExampleFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExamplePlugin.plugin.dll");

        private readonly DatabaseFixture db;

        public PluginTests(DatabaseFixture db)
        {
            this.db = db;
            db.Use();
        }

        /// <summary>Imports a copy of the example plugin's build output.</summary>
        private static void ImportExample()
        {
            // A uniquely named temp copy is imported and then deleted, so ExampleFile itself is
            // never handed to the import.
            string copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".plugin.dll");
            File.Copy(ExampleFile, copy);
            PluginHostProvider.ImportPluginsFromFileToDB(new[] { copy });
            File.Delete(copy);
        }

        private static string TempFile()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        }

        /// <summary>Adds a queue entry of ActionType 12 for the configuration; returns its QueueID.</summary>
        private int Enqueue(string configType)
        {
            // RETURNING gives back the new queueid in the same statement; @p0 binds the
            // configuration type.
            return (int)db.Query("INSERT INTO tblqueue (actiontype, configtype) VALUES (12, @p0) RETURNING queueid", configType).Rows[0][0];
        }

        /// <summary>Runs the queue export for the configuration on a named thread, as the start does.</summary>
        private void Export(string configType, PluginErrorEmailController controller)
        {
            // Starts at -1 so the assertion fails if the lambda never reaches its assignment,
            // instead of passing on a default 0.
            int depth = -1;
            Thread thread = new Thread(() => { new Exporter().ExportData(new object[] { db.Instance, configType, controller }); depth = log4net.NDC.Depth; });
            thread.Name = db.Instance + "_Export";
            thread.Start();
            // Join also makes the depth written on the worker thread visible here before it is
            // asserted.
            thread.Join();
            // The export leaves no log context behind on its thread.
            Assert.Equal(0, depth);
        }

        private DataRow Entry(int queueId)
        {
            // Column order matters: callers read completed as [0], success as [1] and lastresult
            // as [2].
            return db.Query("SELECT completed, success, lastresult FROM tblqueue WHERE queueid = @p0", queueId).Rows[0];
        }

        [Fact]
        public void ImportStoresEachPluginAndReimportUpdatesIt()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Plugins")).Parent.FullName;
            string current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try
            {
                DataTable[] rows = new DataTable[2];
                // Two rounds with the same DLL: the first inserts the plugin rows, the second must
                // update them in place.
                for (int i = 0; i < 2; i++)
                {
                    // File.Copy throws if the target exists, so the second round also depends on
                    // DeleteFiles having removed the first copy.
                    File.Copy(ExampleFile, Path.Combine(folder, "Plugins", "ExamplePlugin.plugin.dll"));
                    string[] files = PluginHostProvider.GetPluginAssemblyFileNames();
                    Assert.Equal(new[] { Path.Combine(folder, "Plugins", "ExamplePlugin.plugin.dll") }, files);
                    PluginHostProvider.ImportPluginsFromFileToDB(files);
                    PluginHostProvider.DeleteFiles(files);
                    Assert.False(File.Exists(files[0]));
                    // Ordered by pluginid so row i refers to the same plugin in both rounds;
                    // column 5 is the stored binary's length.
                    rows[i] = db.Query("SELECT pluginid, assemblyversion, assemblyname, pkid, updatedwhen, length(assemblybinary) FROM tblxs_plugin WHERE pluginid LIKE 'EXAMPLE%' ORDER BY pluginid");
                }

                // One DLL yields two plugin rows, one for each kind it declares.
                Assert.Equal(new[] { "EXAMPLEBATCH", "EXAMPLEQUEUE" }, rows[1].Rows.Cast<DataRow>().Select(r => (string)r[0]));
                Assert.All(rows[1].Rows.Cast<DataRow>(), r => Assert.Equal(new object[] { "1.0.0.0", "ExamplePlugin.plugin.dll" }, new[] { r[1], r[2] }));
                Assert.All(rows[1].Rows.Cast<DataRow>(), r => Assert.Equal(new FileInfo(ExampleFile).Length, Convert.ToInt64(r[5])));
                for (int i = 0; i < 2; i++)
                {
                    // Same pkid but a later updatedwhen means the reimport updated the existing
                    // row instead of adding a new one.
                    Assert.Equal(rows[0].Rows[i][3], rows[1].Rows[i][3]);
                    Assert.True((DateTime)rows[1].Rows[i][4] > (DateTime)rows[0].Rows[i][4]);
                }
            }
            finally
            {
                Environment.CurrentDirectory = current;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ValidationRefusesBytesThatDoNotDeclareTheId()
        {
            ImportExample();
            // Stores the batch plugin's bytes under an id the assembly doesn't declare; ON
            // CONFLICT DO NOTHING keeps the insert from failing if that row already exists.
            db.Execute("INSERT INTO tblxs_plugin (pluginid, assemblyversion, assemblybinary) SELECT 'NOTDECLARED', assemblyversion, assemblybinary FROM tblxs_plugin WHERE pluginid = 'EXAMPLEBATCH' ON CONFLICT DO NOTHING");

            // Loading by an undeclared id must return null, while the same bytes still load under
            // their declared id.
            Assert.Null(PluginHostProvider.GetPluginAssemblyFromDatabase("NOTDECLARED"));
            Assert.Contains(PluginHostProvider.GetPluginAssemblyFromDatabase("EXAMPLEBATCH").PluginAssembly.GetTypes(), t => t.Name == "ExampleBatchPlugin");
        }

        /// <summary>A recurring task of ExportType 12 runs the example's batch plugin; text it returns is recorded as the failure.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BatchPluginTaskRunsThroughTheExample(bool outputFileGiven)
        {
            ImportExample();
            string output = TempFile();
            // Captured before the run so the test can assert that the task leaves the log context
            // depth unchanged.
            int depth = log4net.NDC.Depth;

            // Extra arguments are setting name/value pairs for the task's configuration.
            int schedule = outputFileGiven
                ? RecurringTaskTests.RunTask(db, 12, "EXAMPLEBATCH", "OutputFile", output)
                : RecurringTaskTests.RunTask(db, 12, "EXAMPLEBATCH");

            Tuple<bool, string> outcome = RecurringTaskTests.Outcome(db, schedule);
            Assert.Equal(outputFileGiven, outcome.Item1);
            // Without OutputFile the plugin's returned text becomes the recorded failure; with it
            // the outcome is success and no message.
            Assert.Equal(outputFileGiven ? null : "Required setting missing: OutputFile", outcome.Item2);
            Assert.Equal(depth, log4net.NDC.Depth);
            Assert.Equal(outputFileGiven, File.Exists(output) && File.ReadAllText(output).StartsWith("EXAMPLEBATCH "));
            File.Delete(output);
        }

        [Fact]
        public void QueuePluginEntryRunsThroughTheExampleAndCompletes()
        {
            ImportExample();
            string output = TempFile();
            string configType = RecurringTaskTests.Config(db, 12, "EXAMPLEQUEUE", "OutputFile", output);
            int queueId = Enqueue(configType);

            Export(configType, new PluginErrorEmailController());

            // The queue plugin writes the id of the entry it handled to the output file.
            Assert.Equal(queueId.ToString(), File.ReadAllText(output).Trim());
            // The first two columns, completed and success, must both be true.
            Assert.Equal(new object[] { true, true }, Entry(queueId).ItemArray.Take(2));
            File.Delete(output);
        }

        [Fact]
        public void PluginOfTheOtherKindIsRefused()
        {
            ImportExample();
            // Both factories loaded: the batch one by a task, the queue one by an entry.
            RecurringTaskTests.RunTask(db, 12, "EXAMPLEBATCH", "OutputFile", TempFile());
            string queueConfig = RecurringTaskTests.Config(db, 12, "EXAMPLEQUEUE", "OutputFile", TempFile());
            Enqueue(queueConfig);
            Export(queueConfig, null);

            // A configuration naming the batch plugin is enqueued as a queue entry, and below the
            // queue plugin is run as a batch task, so each is asked for by the wrong kind.
            string batchConfig = RecurringTaskTests.Config(db, 12, "EXAMPLEBATCH");
            int queueId = Enqueue(batchConfig);
            Export(batchConfig, null);
            int schedule = RecurringTaskTests.RunTask(db, 12, "EXAMPLEQUEUE");

            // The mismatched entry is not marked completed, and its lastresult carries the
            // mismatch text.
            Assert.False((bool)Entry(queueId)[0]);
            Assert.Contains("Plugin Type Mismatch: EXAMPLEBATCH not found as a queue plugin", (string)Entry(queueId)[2]);
            Assert.Equal(Tuple.Create(false, "Plugin Type Mismatch: EXAMPLEQUEUE not found as a batch plugin, but found as a queue plugin."),
                RecurringTaskTests.Outcome(db, schedule));
        }

        [Fact]
        public void ErrorEmailsAreQueuedAtMostMaxEmailsPerInterval()
        {
            ImportExample();
            string subject = "Example failed " + Guid.NewGuid().ToString("N");
            // RaiseEmailError makes the plugin fail each entry; MaxEmails 2 with
            // SecondsBeforeResending 2 allows at most two mails per two-second interval.
            string configType = RecurringTaskTests.Config(db, 12, "EXAMPLEQUEUE", "OutputFile", TempFile(), "RaiseEmailError", "true",
                "ERROREMAILHANDLING_EmailAddressList", "ops@example.com", "ERROREMAILHANDLING_FromEmail", "xstream@example.com",
                "ERROREMAILHANDLING_Subject", subject, "ERROREMAILHANDLING_Body", "See below.",
                "ERROREMAILHANDLING_MaxEmails", "2", "ERROREMAILHANDLING_SecondsBeforeResending", "2");
            PluginErrorEmailController controller = new PluginErrorEmailController();
            Func<DataTable> mails = () => db.Query("SELECT toemail, returnemailaddress, returnname, body FROM tblmailoutbox WHERE subject = @p0", subject);

            // Three failing entries in one export, but the limit allows only two mails.
            int[] entries = { Enqueue(configType), Enqueue(configType), Enqueue(configType) };
            Export(configType, controller);

            Assert.Equal(2, mails().Rows.Count);
            // The configured from address also appears as the return name.
            Assert.Equal(new object[] { "ops@example.com", "xstream@example.com", "xstream@example.com" }, mails().Rows[0].ItemArray.Take(3));
            Assert.Contains("EXAMPLEQUEUE was asked to report queue entry " + entries[0], (string)mails().Rows[0][3]);
            // Every entry is still marked completed even though its mail was not sent.
            Assert.All(entries, e => Assert.True((bool)Entry(e)[0]));

            // 2.1 seconds exceeds the 2-second interval, so one more failure may mail again,
            // giving 3 in all.
            Thread.Sleep(2100);
            Enqueue(configType);
            Export(configType, controller);
            Assert.Equal(3, mails().Rows.Count);
        }

        /// <summary>
        /// Minimal stub: its event accessors ignore handlers and Configuration is null, since only
        /// registration is exercised.
        /// </summary>
        private class EmailingPlugin : IManagedErrorEmailPlugin
        {
            public event ErrorEmailEventHandler emailError { add { } remove { } }

            public ConfigurationSettings Configuration
            {
                get { return null; }
            }
        }

        [Fact]
        public void PluginsRegisterFromManyThreadsAtOnce()
        {
            PluginErrorEmailController controller = new PluginErrorEmailController();
            int failures = 0;
            // 16 threads each register 3000 plugins under distinct keys "t_i", 48000 registrations
            // in all on one controller.
            Thread[] threads = Enumerable.Range(0, 16).Select(t => new Thread(() =>
            {
                for (int i = 0; i < 3000; i++)
                {
                    try
                    {
                        controller.RegisterAPlugin(t + "_" + i, new EmailingPlugin());
                    }
                    catch (Exception)
                    {
                        // Exceptions on worker threads would not reach xUnit, so they are counted
                        // and checked after all threads finish.
                        Interlocked.Increment(ref failures);
                    }
                }
            }) { IsBackground = true }).ToArray();
            Array.ForEach(threads, t => t.Start());

            // Each thread gets up to 30 seconds; a deadlocked registration fails here instead of
            // hanging the run.
            Assert.All(threads, t => Assert.True(t.Join(30000)));
            Assert.Equal(0, failures);
        }

        /// <summary>
        /// Returns the configured Prefix, the parameters joined by "/", a colon, then the request
        /// body.
        /// </summary>
        [PluginExportType("ECHO")]
        public class EchoPlugin : IXStreamWebServicePlugin
        {
            private string prefix;

            public void UpdateSettings(IXStreamPluginConfiguration configuration)
            {
                prefix = configuration.GetSetting("Prefix");
            }

            public Stream Process(string[] parameters, Stream data, ref WebOperationContext context)
            {
                return new MemoryStream(Encoding.UTF8.GetBytes(prefix + string.Join("/", parameters) + ":" + new StreamReader(data).ReadToEnd()));
            }
        }

        [Fact]
        public void WebServicePluginHostReturnsThePluginsStream()
        {
            // The factory builds the plugin from its type and applies the settings XML, which
            // supplies Prefix.
            IXStreamWebServicePlugin plugin = new WebServicePluginFactory(typeof(EchoPlugin), db.Instance)
                .GetNewPlugin("<appSettings><add key=\"Prefix\" value=\"echo:\" /></appSettings>");
            WebOperationContext context = null;

            Stream result = new WebServicePluginHost(plugin).Process(new[] { "orders", "7" }, new MemoryStream(Encoding.UTF8.GetBytes("payload")), ref context);

            // "echo:" + "orders/7" + ":" + "payload" traces the echo through the host unchanged.
            Assert.Equal("echo:orders/7:payload", new StreamReader(result).ReadToEnd());
        }
    }
}
