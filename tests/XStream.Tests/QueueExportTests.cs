using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using LordeVan.XStream.Library;
using LordeVan.XStream.Stubs.Cardinal;
using Xunit;

namespace XStream.Tests
{
    /// <summary>
    /// Queue exports through Exporter.ExportData: Cardinal SOAP (against stubs/Cardinal), VelveTia and EDI
    /// files (FTP: stubs/servers.sh, 127.0.0.1:2121), HTTP post, and the retry tiers.
    /// </summary>
    [Collection("Database")]
    public class QueueExportTests : IDisposable
    {
        /// <summary>
        /// A small SVG stored as the order's signature image; the deliver test checks that the
        /// signature sent on arrives as JPG bytes.
        /// </summary>
        private const string Svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"120\" height=\"40\"><path d=\"M5 30 L40 5 L80 35 L115 8\" stroke=\"black\" stroke-width=\"3\" fill=\"none\"/></svg>";
        /// <summary>
        /// FTP settings for the pickup export. The host, login and remote folder must match the
        /// ones the pickup test downloads from at its end.
        /// </summary>
        private const string Ftp = "<add key=\"FtpAddress\" value=\"127.0.0.1:2121\"/><add key=\"Login\" value=\"xstream\"/><add key=\"Password\" value=\"xstream\"/><add key=\"RemotePath\" value=\"out\"/>";
        /// <summary>
        /// Shared by every helper through Interlocked.Increment, so order ids (50000+n), stop ids
        /// (70000+n) and config types ("QT"+n) never repeat within the test process, even though
        /// each helper takes its own numbers from the same sequence.
        /// </summary>
        private static int _next;
        private readonly DatabaseFixture db;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "queue-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Listens on a free loopback port and keeps each request it receives as an XML file under
        /// its Folder, which Received reads back.
        /// </summary>
        private readonly CardinalStandIn cardinal;

        // Mono's System.Web.Services installs the ASP.NET configuration system into this (non-default)
        // test AppDomain on the first SOAP proxy, after which ConfigurationManager no longer reads the
        // tests' App.config; Dispose puts the original back for the tests that follow.
        private static readonly FieldInfo configSystemField = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// The configuration system captured in the constructor and written back into the static
        /// field by Dispose.
        /// </summary>
        private readonly object configSystem;

        public QueueExportTests(DatabaseFixture db)
        {
            this.db = db;
            // Reading AppSettings first makes ConfigurationManager set up its configuration
            // system, so the private field read afterwards holds the one backed by App.config. If
            // AppSettings is null, null is captured.
            configSystem = ConfigurationManager.AppSettings == null ? null : configSystemField?.GetValue(null);
            cardinal = new CardinalStandIn(FreePort(), Path.Combine(folder, "cardinal"));
            cardinal.Start();
        }

        public void Dispose()
        {
            // The null-conditional covers a runtime whose ConfigurationManager has no such field,
            // in which case GetField returned null and nothing is restored.
            configSystemField?.SetValue(null, configSystem);
            cardinal.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CardinalReceiveSendsOneActivityPerItem()
        {
            // Offset -300 minutes. Item 1 is scanned at 09:00 with pallet P7; item 2 has no scan
            // and no pallet.
            int order = CardinalOrder(-300,
                "('1', NULL, '0000000000AB4471', 1, '2024-03-01 09:00', 'P7', 2)",
                "('2', NULL, '0000000000AB4471', NULL, NULL, '', NULL)");
            // Action type 5 makes the exporter send one addOrderItemActivity per item with
            // activity Receive.
            int id = Entry(5, Config(CardinalSettings(cardinal.Url)), order);

            // Run takes a config type. Passing this entry's unique one limits the export to
            // entries of this test.
            Run(Q(id)["configtype"].ToString());

            List<XElement> calls = Received("addOrderItemActivity");
            // The order of the calls comes from Received sorting the captured file names.
            Assert.Equal(new[] { "1", "2" }, calls.Select(c => (string)c.Element("arg0").Element("lineNumber")));
            Assert.All(calls, c => Assert.Equal("Receive", (string)c.Element("arg0").Element("activity")));
            Assert.All(calls, c => Assert.Equal("SYS-Q", (string)c.Element("arg1")));
            // The item with a pallet number goes as PALLET and the one without as ITEM. In the
            // same way, scanned 1 becomes true and NULL becomes false.
            Assert.Equal(new[] { "PALLET", "ITEM" }, calls.Select(c => (string)c.Element("arg0").Element("serviceLevel")));
            Assert.Equal(new[] { "true", "false" }, calls.Select(c => (string)c.Element("arg0").Element("scanned")));
            // Worked example: a scan time of 09:00 at offset -300 minutes is 14:00 UTC.
            Assert.Equal(new DateTime(2024, 3, 1, 14, 0, 0), DateTimeOffset.Parse((string)calls[0].Element("arg0").Element("effectiveDatetime")).UtcDateTime);
            AssertCompleted(id);
        }

        [Fact]
        public void CardinalDeliverSendsTheServiceOrderWithRecipientAndJpgSignature()
        {
            // Item 2's barcode and description alone do not yield its invoices; the invoices
            // column set below does.
            int order = CardinalOrder(0,
                "('1', 'Invoice: 4471, box 1', '0000000000AB4471', 1, '2024-03-01 09:00', '', NULL)",
                "('2', 'Invoice: MULTI, boxes', '0000000000CD9', NULL, NULL, '', NULL)");
            db.Execute("UPDATE tblcardinalorder SET pod = 'Ann Lee Ray', signatureimage = @p1 WHERE orderid = @p0", order, Svg);
            // Item 2 gets two invoices and parcel status CH12 with comment "torn". The status
            // drives the refused service checked below.
            db.Execute("UPDATE tblcardinalorderitem SET invoices = '5001,5002', parcelstatuscode = 'CH12', parcelstatuscomment = 'torn' WHERE orderid = @p0 AND linenumber = '2'", order);
            int id = Entry(7, Config(CardinalSettings(cardinal.Url)), order);

            Run(Q(id)["configtype"].ToString());

            // Deliver (action 7) sends all items in a single serviceOrders call. Each invoice
            // becomes one arg0 entry, so item 2 contributes CD5001 and CD5002 after item 1's
            // AB4471.
            XElement call = Received("serviceOrders").Single();
            Assert.Equal(new[] { "AB4471", "CD5001", "CD5002" }, call.Elements("arg0").Select(o => (string)o.Element("orderNumber")));
            // Index 1 is the first service order of item 2. Its parcel status CH12 becomes
            // accepted quantity 0, reason code 12 and the comment as note.
            XElement refused = call.Elements("arg0").ElementAt(1).Element("orderItemService");
            Assert.Equal(new[] { "0", "12", "torn" }, new[] { "acceptedQuantity", "reasonCode", "note" }.Select(n => (string)refused.Element(n)));
            XElement recipient = call.Element("arg1");
            // The POD is split at its first space: the first word becomes firstName and the rest
            // lastName. The signature format is JPG.
            Assert.Equal("Ann|Lee Ray|JPG", (string)recipient.Element("firstName") + "|" + (string)recipient.Element("lastName") + "|" + (string)recipient.Element("signature").Element("format"));
            byte[] jpg = Convert.FromBase64String((string)recipient.Element("signature").Element("content"));
            // 0xFF 0xD8 is the JPEG start-of-image marker, which shows the SVG was converted
            // rather than passed through.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpg.Take(2));
            // The order's completed time of 10:00 at offset 0 stays 10:00 UTC.
            Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0), DateTimeOffset.Parse((string)call.Element("arg3")).UtcDateTime);
            AssertCompleted(id);
        }

        /// <summary>
        /// A fault on the first item fails the entry though the second succeeds; the fault's
        /// EMobileServiceException becomes "errorCode message", a fault without detail its faultstring,
        /// an unreachable service its error text. Deliver (7) sends the first item's invoice alone.
        /// </summary>
        [Theory]
        [InlineData(true, "EMS-201 orderItemActivity without lineNumber")]
        [InlineData(false, "Error: ConnectFailure (Connection refused)")]
        [InlineData(true, "orderItemActivity without lineNumber", false)]
        [InlineData(true, "orderItemService of order AB4471 without lineNumber", false, 7)]
        public void CardinalFailureIsRecordedAndKept(bool reachable, string result, bool detail = true, int actionType = 6)
        {
            cardinal.FaultDetail = detail;
            int order = CardinalOrder(-300, "('', 'Invoice: 4471, box 1', '0000000000AB4471', NULL, NULL, '', NULL)", "('2', NULL, 'X', NULL, NULL, '', NULL)");
            // Nothing listens on a freshly freed port, so the unreachable case gets a refused
            // connection.
            int id = Entry(actionType, Config(CardinalSettings(reachable ? cardinal.Url : "http://127.0.0.1:" + FreePort() + "/")), order);

            Run(Q(id)["configtype"].ToString());

            DataRow row = Q(id);
            Assert.False((bool)row["completed"]);
            Assert.Equal(1, (int)row["numattempts"]);
            Assert.Equal(result, row["lastresult"]);
            Assert.False(row.IsNull("originalattempttime"));
            // Worked counts: action 6 captures 8-6 = 2 requests (both items are still sent), and
            // action 7 captures 8-7 = 1 request. An unreachable service captures none.
            Assert.Equal(reachable ? 8 - actionType : 0, Directory.GetFiles(cardinal.Folder, "*.xml").Length);
        }

        /// <summary>
        /// An item whose barcode is too short for its business unit fails the entry; the others are sent.
        /// </summary>
        [Fact]
        public void CardinalDeliverFailsOnAnItemItCannotRead()
        {
            // Item 2's barcode AB4472 lacks the leading digits that item 1's barcode has. That
            // makes it the unreadable item, while item 1 is still sent.
            int order = CardinalOrder(0, "('1', 'Invoice: 4471, box 1', '0000000000AB4471', NULL, NULL, '', NULL)", "('2', 'Invoice: 4472, box 2', 'AB4472', NULL, NULL, '', NULL)");
            int id = Entry(7, Config(CardinalSettings(cardinal.Url)), order);

            Run(Q(id)["configtype"].ToString());

            Assert.Equal("AB4471", (string)Received("serviceOrders").Single().Element("arg0").Element("orderNumber"));
            DataRow row = Q(id);
            Assert.False((bool)row["completed"]);
            Assert.Equal(1, (int)row["numattempts"]);
        }

        /// <summary>
        /// Tiers: 2 attempts 5 min apart, up to 4 30 min apart, up to 6 60 min apart, then 240 min.
        /// </summary>
        [Theory]
        [InlineData(1, 4, false)]
        [InlineData(2, 6, true)]
        [InlineData(3, 29, false)]
        [InlineData(4, 31, true)]
        [InlineData(6, 59, false)]
        [InlineData(5, 61, true)]
        [InlineData(7, 239, false)]
        [InlineData(9, 241, true)]
        public void RetryWaitsForTheDelayOfItsTier(int attempts, int minutesAgo, bool retried)
        {
            // The URL points at a port with nothing listening, so every attempt fails and only
            // increments numattempts and rewrites lastresult.
            string config = Config(CardinalSettings("http://127.0.0.1:" + FreePort() + "/") +
                "<add key=\"Tier1Attempts\" value=\"2\"/><add key=\"Tier1MinuteDelay\" value=\"5\"/>" +
                "<add key=\"Tier2Attempts\" value=\"4\"/><add key=\"Tier2MinuteDelay\" value=\"30\"/>" +
                "<add key=\"Tier3Attempts\" value=\"6\"/><add key=\"Tier3MinuteDelay\" value=\"60\"/><add key=\"TierDefaultDelay\" value=\"240\"/>");
            int id = Entry(5, config, CardinalOrder(0, "('1', NULL, 'X', NULL, NULL, '', NULL)"));
            // Fakes earlier attempts: numattempts, the last attempt minutesAgo minutes back, and
            // the marker "before" in lastresult, which shows whether a new attempt ran.
            db.Execute("UPDATE tblqueue SET numattempts = @p1, originalattempttime = localtimestamp - interval '1 day', " +
                "lastattempted = localtimestamp - make_interval(mins => @p2), lastresult = 'before' WHERE queueid = @p0", id, attempts, minutesAgo);

            // Worked tiers: at 2 attempts the tier-1 delay of 5 minutes applies, so 6 minutes
            // retries. At 3 or 4 the delay is 30 minutes (29 waits, 31 retries). At 5 or 6 it is
            // 60 minutes. From 7 on, the default 240 applies. A count equal to a tier's
            // TierNAttempts still uses that tier.
            Run(config);

            DataRow row = Q(id);
            // The retry fails too, so a retried entry ends one attempt higher.
            Assert.Equal(retried ? attempts + 1 : attempts, (int)row["numattempts"]);
            Assert.Equal(retried, row["lastresult"].ToString() != "before");
        }

        [Fact]
        public void VelveTiaPickupUploadsOneCsvLinePerPackage()
        {
            // A unique client name gives a unique upload file name on the shared FTP server.
            string client = "QT" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int stop = 70000 + Interlocked.Increment(ref _next);
            // The stop row's job, route and location values (J1, R9, L3) reappear in CSV columns
            // 1, 4 and 6.
            db.Execute("INSERT INTO tblvelvetiastop VALUES (@p0, 'J1', 'R9', 'L3')", stop);
            db.Execute("INSERT INTO tblvelvetiastopevent VALUES (@p0, 'P', '2024-03-01 08:15:00', 'Bo')", stop);
            // Package S1 has only a pickup tote and S2 only a delivery tote. This shows which of
            // the two tote columns each value lands in.
            db.Execute("INSERT INTO tblvelvetiapackage (orderroutestopid, scan_code, pkgtype, tote_pu, tote_del) VALUES (@p0, 'S1', 'BOX', 'T1', NULL), (@p0, 'S2', 'BAG', NULL, 'T9')", stop);
            // For the pickup export (action 9), the queue's orderid holds the stop id.
            int id = Entry(9, Config(Ftp + "<add key=\"Client\" value=\"" + client + "\"/>"), stop);
            // Pins the added time, because the uploaded file name carries it down to milliseconds
            // (_081607000).
            db.Execute("UPDATE tblqueue SET addedtoqueuetime = '2024-03-01 08:16:07' WHERE queueid = @p0", id);

            Run(Q(id)["configtype"].ToString());

            string csv = new LordeVan.Utilities.General.FtpUtility("127.0.0.1:2121", "xstream", "xstream").DownloadFileToString("JOBEVENT_" + client + "_20240301_081607000.csv", "out", true);
            // Each line quotes every field. The event time is written as month, day, year, hours,
            // minutes and seconds, and each line ends with "X".
            Assert.Equal(new[]
            {
                "\"J1\",\"P\",\"S1\",\"R9\",\"03012024081500\",\"L3\",\"Bo\",\"\",\"T1\",\"\",\"BOX\",\"X\"",
                "\"J1\",\"P\",\"S2\",\"R9\",\"03012024081500\",\"L3\",\"Bo\",\"\",\"\",\"T9\",\"BAG\",\"X\""
            }, csv.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));
            AssertCompleted(id);
        }

        [Fact]
        public void EdiWritesTheProcedureRowsAsCsvAndTheReportIntoTheFolder()
        {
            // Item 2's description holds a comma and double quotes to test CSV quoting; its scan
            // time is NULL.
            int order = CardinalOrder(0, "('1', 'first', 'X', 1, '2024-03-01 09:00', '', NULL)", "('2', 'second, \"red\"', 'X', 0, NULL, '', NULL)");
            Directory.CreateDirectory(Path.Combine(folder, "edi"));
            // A stored report layout whose id goes into the configuration as ReportID for the PDF
            // written alongside the CSV.
            object report = db.Query("INSERT INTO tblcustomreportformat (reportname, layoutinfo) VALUES ('Lines', @p0) RETURNING customreportformatid",
                "<ActiveReportsLayout Version=\"3.1\" DocumentName=\"Order lines\"><Sections /></ActiveReportsLayout>").Rows[0][0];
            int id = Entry(11, Config("<add key=\"StoredProcedure\" value=\"spGetOrderLineExport\"/><add key=\"DestinationType\" value=\"FileSystem\"/>" +
                "<add key=\"FileSystemPath\" value=\"" + Path.Combine(folder, "edi") + "\"/><add key=\"EdiFileNameFormat\" value=\"'edi_'yyyyMMdd'.csv'\"/>" +
                "<add key=\"ReportID\" value=\"" + report + "\"/><add key=\"ReportSP\" value=\"spGetOrderLineExport\"/>" +
                "<add key=\"ReportSPParamName\" value=\"@OrderID\"/><add key=\"ReportFileNameFormat\" value=\"'edi_'yyyyMMdd'.pdf'\"/>"), order);
            // The expected file names are built from this added time. That shows the
            // quoted-literal date formats in EdiFileNameFormat and ReportFileNameFormat are
            // applied to it, not to the run time.
            db.Execute("UPDATE tblqueue SET addedtoqueuetime = '2024-03-01 08:16:07' WHERE queueid = @p0", id);

            Run(Q(id)["configtype"].ToString());

            string[] lines = File.ReadAllLines(Path.Combine(folder, "edi", "edi_20240301.csv"));
            Assert.Equal(2, lines.Length);
            // StartsWith leaves out the scan time column, whose text format is not fixed here.
            Assert.StartsWith(order + ",1,first,1,", lines[0]);
            // Worked quoting: the description second, "red" is wrapped in quotes with each inner
            // quote doubled, and the NULL scan time leaves an empty last field.
            Assert.Equal(order + ",2,\"second, \"\"red\"\"\",0,", lines[1]);
            Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(folder, "edi", "edi_20240301.pdf")), 0, 4));
            AssertCompleted(id);
        }

        /// <summary>
        /// The entry's Data goes to its URL with its content type, SOAPAction and credentials; the answer
        /// is kept as LastResult, and an error status leaves the entry for another try.
        /// </summary>
        [Theory]
        [InlineData(200, "accepted 42")]
        [InlineData(500, "refused: bad order")]
        public void HttpPostSendsTheEntryAndKeepsTheAnswer(int status, string answer)
        {
            using (HttpListener listener = new HttpListener())
            {
                int port = FreePort();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                string body = null, headers = null;
                // Serves exactly one request. It keeps the body and the method, content type,
                // SOAPAction and Authorization headers for the assertions after Join.
                Thread server = new Thread(() =>
                {
                    HttpListenerContext ctx = listener.GetContext();
                    using (StreamReader reader = new StreamReader(ctx.Request.InputStream)) body = reader.ReadToEnd();
                    headers = ctx.Request.HttpMethod + "|" + ctx.Request.ContentType + "|" + ctx.Request.Headers["SOAPAction"] + "|" + ctx.Request.Headers["Authorization"];
                    byte[] reply = Encoding.UTF8.GetBytes(answer);
                    ctx.Response.StatusCode = status;
                    ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                    ctx.Response.Close();
                });
                server.Start();
                string config = Config("");
                // Action type 22 posts the entry's own data; it needs no order, so orderid is
                // NULL.
                int id = Entry(22, config, null);
                // The username and password have surrounding spaces. The expected Basic header
                // encodes "web:pw", so both are trimmed before sending.
                db.Execute("UPDATE tblqueue SET url = @p1, data = '<order id=\"42\"/>', contenttype = 'text/xml', soapaction = 'urn:post', " +
                    "remoteusername = ' web ', remotepassword = 'pw ' WHERE queueid = @p0", id, "http://127.0.0.1:" + port + "/orders");

                Run(config);
                // The bounded Join keeps the test from hanging if the post never arrives.
                server.Join(5000);

                Assert.Equal("<order id=\"42\"/>", body);
                Assert.Equal("POST|text/xml|urn:post|Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("web:pw")), headers);
                DataRow row = Q(id);
                Assert.Equal(answer, row["lastresult"]);
                Assert.Equal(status == 200, (bool)row["completed"]);
                // Success completes the entry with numattempts left at 0. Status 500 keeps it open
                // with one attempt counted, while the answer body is kept as lastresult in both
                // cases.
                Assert.Equal(status == 200 ? 0 : 1, (int)row["numattempts"]);
                // The post's accept-all certificate callback is gone once the post is done.
                Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
            }
        }

        /// <summary>
        /// Worked: with offset -300 minutes, 10:00 is 15:00 UTC; with +330, 10:00 is 04:30 UTC. A
        /// positive offset is ahead of UTC.
        /// </summary>
        [Theory]
        [InlineData("2023-01-05T10:00:00", "-300", "2023-01-05T15:00:00")]
        [InlineData("2023-01-05T10:00:00", "0", "2023-01-05T10:00:00")]
        [InlineData("2023-01-05T10:00:00", "330", "2023-01-05T04:30:00")]
        public void OffsetMinutesBecomeTheZoneOfTheTime(string time, string offset, string utc)
        {
            DateTime parsed = new CardinalWebServiceClient().GetLocalDateTimeKindFromString(time, offset);
            Assert.Equal(DateTime.Parse(utc), parsed.ToUniversalTime());
        }

        private static string CardinalSettings(string url)
        {
            return "<add key=\"WebServiceURL\" value=\"" + url + "\"/><add key=\"SystemName\" value=\"SYS-Q\"/>";
        }

        /// <summary>An order completed 2024-03-01 10:00 local with the given offset, items
        /// (lineNumber, description, fullASNBarcode, scanned, scanTime, palletNumber, manualScan).</summary>
        private int CardinalOrder(int offset, params string[] items)
        {
            // Order ids start above 50000 so they stay apart from the stop ids above 70000 taken
            // from the same counter.
            int order = 50000 + Interlocked.Increment(ref _next);
            db.Execute("INSERT INTO tblcardinalorder (orderid, timestampoffset, completedtime) VALUES (@p0, @p1, '2024-03-01 10:00')", order, offset);
            // Each item string starts with "(". Substring(1) drops that bracket so "(@p0, " can
            // lead instead, putting the order id first. For example, ('1', …) becomes (@p0, '1',
            // …).
            db.Execute("INSERT INTO tblcardinalorderitem (orderid, linenumber, description, fullasnbarcode, scanned, scantime, palletnumber, manualscan) " +
                "VALUES " + string.Join(", ", items.Select(i => "(@p0, " + i.Substring(1))), order);
            return order;
        }

        private string Config(string settings)
        {
            // A new config type per call, so one Run only picks up entries made with it.
            string type = "QT" + Interlocked.Increment(ref _next);
            db.Execute("INSERT INTO tblimportexportconfig (configtype, configxml) VALUES (@p0, @p1)", type, "<appSettings>" + settings + "</appSettings>");
            return type;
        }

        private int Entry(int actionType, string configType, int? orderId)
        {
            // A null orderId is written as DBNull. The new queueid comes back through RETURNING.
            return (int)db.Query("INSERT INTO tblqueue (orderid, actiontype, configtype) VALUES (@p0, @p1, @p2) RETURNING queueid",
                (object)orderId ?? DBNull.Value, actionType, configType).Rows[0][0];
        }

        private void Run(string configType)
        {
            // ExportData takes its arguments as an object array: the database instance, the config
            // type to process, and the error e-mail controller.
            new Exporter().ExportData(new object[] { db.Instance, configType, new PluginErrorEmailController() });
        }

        private DataRow Q(int id)
        {
            return db.Query("SELECT * FROM tblqueue WHERE queueid = @p0", id).Rows[0];
        }

        private void AssertCompleted(int id)
        {
            DataRow row = Q(id);
            // On failure, the row's lastresult becomes the assertion message, so the export's
            // error shows in the test output.
            Assert.True((bool)row["completed"], row["lastresult"].ToString());
            // A completed entry keeps numattempts at 0; only failed tries count.
            Assert.Equal(0, (int)row["numattempts"]);
        }

        private List<XElement> Received(string operation)
        {
            // File names embed the operation, and sorting them gives the order the calls arrived
            // in. Single throws if a file does not hold exactly one element of that operation.
            return Directory.GetFiles(cardinal.Folder, "*_" + operation + "_*.xml").OrderBy(f => f)
                .Select(f => XDocument.Load(f).Descendants(XName.Get(operation, CardinalStandIn.Ns)).Single()).ToList();
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused port, which is read back once the listener has
            // started.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
