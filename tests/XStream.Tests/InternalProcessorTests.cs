/*
 * Runs the internal queue processors against the shared database: audit trail, post-processing
 * with its procedure calls and push notifications, queued stored procedures, status-alert e-mails,
 * subscriptions and direct SQL execution. Each test seeds queue rows with PostgreSQL SQL through
 * the fixture and calls one provider's Process with the instance name. It then reads the resulting
 * rows back. The constructor empties the queue and output tables these tests share, so the
 * expected row lists can be exact.
 */
using System;
using System.Data;
using System.Linq;
using LordeVan.XStream.Library.Internal;
using Xunit;

namespace XStream.Tests
{
    [Collection("Database")]
    public class InternalProcessorTests
    {
        private readonly DatabaseFixture db;

        public InternalProcessorTests(DatabaseFixture db)
        {
            this.db = db;
            db.Use();
            // Only action types 16 and 23 are deleted from tblqueue: the queued stored procedures
            // and the push notifications that Pushes reads.
            db.Execute("DELETE FROM tblaudittrailqueue; DELETE FROM tblaudittrail; DELETE FROM tblpostprocessqueue; DELETE FROM tblprocedurecall; " +
                "DELETE FROM tblqueue WHERE actiontype IN (16, 23); DELETE FROM tblactiveorders; DELETE FROM tblorderdrivers; " +
                "DELETE FROM tblws_authenticatedusers; DELETE FROM tblpushnotificationsent");
        }

        private void QueueAudit(int id, string deleted, string inserted)
        {
            // The table is always tblOrder; an empty deleted or inserted XML makes the entry an
            // insert or a delete.
            db.Execute("INSERT INTO tblaudittrailqueue (tablepkid, tablename, deletedxml, insertedxml) VALUES (@p0, 'tblOrder', @p1, @p2)", id, deleted, inserted);
        }

        private void QueuePostProcess(int id, string table, string deleted, string inserted, int minutesAgo = 0)
        {
            // updatetime is set minutesAgo in the past, which the route-stop test uses to make a
            // change stale.
            db.Execute("INSERT INTO tblpostprocessqueue (tablepkid, tablename, updatetime, deletedxml, insertedxml) VALUES (@p0, @p1, @p2, @p3, @p4)",
                id, table, DateTime.Now.AddMinutes(-minutesAgo), deleted, inserted);
        }

        private string[] Pushes(int id)
        {
            // Each push becomes "recipient action content type", for example "8 UPDATED
            // WORKORDER", in queue order; orderid is matched against the queued row's table key.
            return db.Query("SELECT remoteusername || ' ' || (data::json->>'entityAction') || ' ' || contenttype FROM tblqueue WHERE actiontype = 23 AND orderid = @p0 ORDER BY queueid", id)
                .Rows.Cast<DataRow>().Select(r => (string)r[0]).ToArray();
        }

        [Fact]
        public void AuditTrailWritesChangedFieldsInsertsAndDeletesAndEmptiesTheQueue()
        {
            // Reference changes and Weight appears, while Pieces stays the same; UpdatedBy and
            // UpdatedWhen only credit the change. O'B2 checks that a quote survives.
            QueueAudit(100, "<row PKID=\"100\" Reference=\"A1\" Pieces=\"1\" UpdatedBy=\"jane\" UpdatedWhen=\"1\"/>",
                "<row PKID=\"100\" Reference=\"O'B2\" Pieces=\"1\" Weight=\"5\" UpdatedBy=\"bob\" UpdatedWhen=\"2\"/>");
            QueueAudit(101, "", "<row PKID=\"101\" CreatedBy=\"amy\"/>");
            QueueAudit(102, "<row PKID=\"102\" PostDate=\"2024-05-01\"/>", "");

            new AuditTrailProvider().Process(new object[] { db.Instance });

            // concat_ws skips NULL but not empty strings, so the double space after Weight is an
            // empty old value and the trailing space on 102 is an empty last column.
            Assert.Equal(new[]
            {
                "100 Reference A1 O'B2 bob", "100 Weight  5 bob",
                "101 INSERTED RECORD  <row PKID=\"101\" CreatedBy=\"amy\"/> amy",
                "102 DELETED RECORD <row PKID=\"102\" PostDate=\"2024-05-01\"/> 2024-05-01 ",
            }, db.Query("SELECT concat_ws(' ', orderid, fieldname, oldvalue, newvalue, updatedby) FROM tblaudittrail ORDER BY orderid, fieldname")
                .Rows.Cast<DataRow>().Select(r => (string)r[0]));
            Assert.Equal(0, db.Query("SELECT 1 FROM tblaudittrailqueue").Rows.Count);
        }

        /// <summary>
        /// Cases: empty to 0.00 counts as no change. A new value with an unchanged UpdatedWhen is
        /// credited to Unknown. A missing new UpdatedBy falls back to the old one, jane. Without
        /// UpdatedBy or UpdatedWhen, no row is written.
        /// </summary>
        [Theory]
        [InlineData("Price=\"\" UpdatedBy=\"bob\" UpdatedWhen=\"1\"", "Price=\"0.00\" UpdatedBy=\"bob\" UpdatedWhen=\"2\"", null)]
        [InlineData("Price=\"1\" UpdatedBy=\"bob\" UpdatedWhen=\"1\"", "Price=\"2\" UpdatedBy=\"bob\" UpdatedWhen=\"1\"", "Unknown")]
        [InlineData("Price=\"1\" UpdatedBy=\"jane\" UpdatedWhen=\"1\"", "Price=\"2\" UpdatedWhen=\"2\"", "jane")]
        [InlineData("Price=\"1\"", "Price=\"2\"", null)]
        public void AuditTrailCreditsOrSkipsAChange(string oldAttributes, string newAttributes, string updatedBy)
        {
            QueueAudit(110, "<row " + oldAttributes + "/>", "<row " + newAttributes + "/>");

            new AuditTrailProvider().Process(new object[] { db.Instance });

            Assert.Equal(updatedBy == null ? new string[0] : new[] { updatedBy },
                db.Query("SELECT updatedby FROM tblaudittrail WHERE fieldname = 'Price'").Rows.Cast<DataRow>().Select(r => (string)r[0]));
            Assert.Equal(0, db.Query("SELECT 1 FROM tblaudittrailqueue").Rows.Count);
        }

        [Fact]
        public void PostProcessRunsTheTableProceduresAndQueuesPushNotifications()
        {
            // Driver 8 is the newer of the two assignments for order 200, and only that driver
            // receives the order's push.
            db.Execute("INSERT INTO tblactiveorders VALUES (200); INSERT INTO tblorderdrivers (orderid, driverid, createdwhen) VALUES " +
                "(200, 7, localtimestamp - interval '1 hour'), (200, 8, localtimestamp)");
            QueuePostProcess(200, "tblOrder", "<row PKID=\"200\" OriginCity=\"Austin\" UpdatedBy=\"dispatch\"/>", "<row PKID=\"200\" OriginCity=\"Dallas\" UpdatedBy=\"dispatch\"/>");
            // DriverID going from 7 to 9 tells the old driver that the order was deleted and the
            // new one that it was created.
            QueuePostProcess(201, "tblOrderDrivers", "<row PKID=\"201\" DriverID=\"7\"/>", "<row PKID=\"201\" DriverID=\"9\"/>");

            new PostProcessProvider().Process(new object[] { db.Instance });

            // The procedures recorded for the tblOrder update, in the order they were called.
            Assert.Equal(new[] { "spOrder_AutoAssignRoutes", "spUpdateOrderParent", "spOrder_AddCustomerCaller", "spUpdateActiveOrders_Zones",
                "spUpdateActiveOrders_tblOrder", "spUpdateCustOrdered", "spUpdateOrderRouteStop_tblOrder" },
                db.Query("SELECT procedurename FROM tblprocedurecall WHERE orderid = 200 AND triggertype = 'UPDATE' ORDER BY pkid").Rows.Cast<DataRow>().Select(r => (string)r[0]));
            Assert.Equal(new[] { "8 UPDATED WORKORDER" }, Pushes(200));
            Assert.Equal("Workorder 200 was updated", db.Query("SELECT data::json->>'message' FROM tblqueue WHERE orderid = 200").Rows[0][0]);
            Assert.Equal(new[] { "7 DELETED WORKORDER", "9 CREATED WORKORDER" }, Pushes(201));
            Assert.Equal(0, db.Query("SELECT 1 FROM tblpostprocessqueue").Rows.Count);
        }

        /// <summary>
        /// Empty deleted XML means INSERT, empty inserted XML means DELETE, and both present means
        /// UPDATE; Single requires one trigger type across all recorded calls.
        /// </summary>
        [Theory]
        [InlineData("", "<row PKID=\"210\"/>", "INSERT")]
        [InlineData("<row PKID=\"210\"/>", "", "DELETE")]
        [InlineData("<row PKID=\"210\"/>", "<row PKID=\"210\"/>", "UPDATE")]
        public void PostProcessTellsTheTriggerTypeFromWhichSideHoldsARow(string deleted, string inserted, string triggerType)
        {
            QueuePostProcess(210, "tblOrder", deleted, inserted);

            new PostProcessProvider().Process(new object[] { db.Instance });

            Assert.Equal(triggerType, db.Query("SELECT DISTINCT triggertype FROM tblprocedurecall WHERE orderid = 210").Rows.Cast<DataRow>().Single()[0]);
        }

        /// <summary>
        /// A City change counts as a work-order update and wins over a Sequence change. A Notes
        /// change, a change made by Driver 7 (the stop's own driver) and one queued 10 minutes ago
        /// send nothing.
        /// </summary>
        [Theory]
        [InlineData("City=\"Austin\"", "City=\"Dallas\"", "dispatch", 0, "7 UPDATED WORKORDER")]
        [InlineData("Sequence=\"1\"", "Sequence=\"2\"", "dispatch", 0, "7 UPDATED STOPSEQUENCE")]
        [InlineData("City=\"Austin\" Sequence=\"1\"", "City=\"Dallas\" Sequence=\"2\"", "dispatch", 0, "7 UPDATED WORKORDER")]
        [InlineData("Notes=\"a\"", "Notes=\"b\"", "dispatch", 0, null)]
        [InlineData("City=\"Austin\"", "City=\"Dallas\"", "Driver 7", 0, null)]
        [InlineData("City=\"Austin\"", "City=\"Dallas\"", "dispatch", 10, null)]
        public void RouteStopChangesNotifyTheDriverUnlessTheyMadeThemOrAreStale(string oldAttributes, string newAttributes, string updatedBy, int minutesAgo, string push)
        {
            QueuePostProcess(220, "tblOrderRouteStops", "<row DriverID=\"7\" " + oldAttributes + "/>",
                "<row DriverID=\"7\" UpdatedBy=\"" + updatedBy + "\" " + newAttributes + "/>", minutesAgo);

            new PostProcessProvider().Process(new object[] { db.Instance });

            Assert.Equal(push == null ? new string[0] : new[] { push }, Pushes(220));
        }

        [Fact]
        public void DeactivatingAWorkerNotifiesItsDevicesAndDeletesTheirTokens()
        {
            // The push token sits in the authentication JSON, which the queued push carries in its
            // url column.
            db.Execute("INSERT INTO tblws_authenticatedusers (userid, workerid, authenticationdata) VALUES (60, 60, '{\"PushToken\":\"t60\",\"DeviceType\":\"ANDROID\"}')");
            QueuePostProcess(230, "tblWorker", "<row WorkerID=\"60\" Status=\"0\"/>", "<row WorkerID=\"60\" Status=\"1\"/>");

            new PostProcessProvider().Process(new object[] { db.Instance });

            Assert.Equal(new[] { "60 DEACTIVATED DRIVER" }, Pushes(230));
            Assert.Equal("t60", db.Query("SELECT url::json->>'PushToken' FROM tblqueue WHERE orderid = 230").Rows[0][0]);
            Assert.Equal(0, db.Query("SELECT 1 FROM tblws_authenticatedusers").Rows.Count);
        }

        [Fact]
        public void QueuedStoredProcedureRunsWithItsParametersAndAFailureIsRetried()
        {
            // SP_Name picks the procedure and each SP_@ key becomes a parameter; the second row
            // names a procedure that does not exist.
            db.Execute("INSERT INTO tblqueue (actiontype, data) VALUES (16, @p0), (16, '{\"SP_Name\":\"spNoSuchProcedure\"}')",
                "{\"SP_Name\":\"spUpdatePushNotificationSent\",\"SP_@UserIDs\":\"41,42\",\"SP_@ENTITY_TYPE\":\"DRIVER\",\"SP_@ENTITY_ACTION\":\"LOGOUT\"}");

            new StoredProcedureProvider().Process(new object[] { db.Instance });

            // UserIDs "41,42" give one sent row per id, two in all.
            Assert.Equal(2, db.Query("SELECT 1 FROM tblpushnotificationsent WHERE entitytype = 'DRIVER' AND entityaction = 'LOGOUT'").Rows.Count);
            // The good call ends completed with 0 attempts; the failed one stays open with 1
            // attempt, so it is tried again.
            Assert.Equal(new[] { "true 0", "false 1" }, db.Query("SELECT completed::text || ' ' || numattempts FROM tblqueue WHERE actiontype = 16 ORDER BY queueid")
                .Rows.Cast<DataRow>().Select(r => (string)r[0]));
        }

        [Fact]
        public void StatusAlertQueuesTheFilledMessageWithTheSignatureAndAuditsIt()
        {
            // [4Name] takes the first four characters of Warehouse, and [9Gone] yields nothing
            // here. Only the note marked includeinemail and the non-zero charge are expected in
            // the body.
            db.Execute("DELETE FROM tblmailoutbox; DELETE FROM tblmessageformat; DELETE FROM tblorderroutestops; DELETE FROM tblsignature; " +
                "INSERT INTO tblpostalcodetimezone VALUES ('90210', 'America/Los_Angeles') ON CONFLICT DO NOTHING; " +
                "INSERT INTO tblorderroutestops (pkid, orderid, name, zip, completedtime, postdate, emailpod) VALUES (300, 300, 'Warehouse', '90210', '2024-07-01 12:00', '2024-07-01', 'pod@xstream.test'); " +
                "INSERT INTO tblordernotes (orderid, note, includeinemail) VALUES (300, 'Gate code 42', true), (300, 'internal', false); " +
                "INSERT INTO tblorderitems (orderid, description, price) VALUES (300, 'Base', 12.50), (300, 'Waiting', 0); " +
                "INSERT INTO tblsignature VALUES (1, 300, '<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"20\" height=\"10\"><path d=\"M1 1 L19 9\" stroke=\"black\"/></svg>'); " +
                "INSERT INTO tblmessageformat (emailconfirmationtype, subject, messageformat, messagedateformat, returnemailname, returnemailaddress) VALUES " +
                "(2, 'Stop [4Name] departed[9Gone]', 'Left [CompletedTime] by [Driver]|[OrderNotes]|[ChargesDetail][Signature]', 'mm/dd/yyyy hh:nn', 'Dispatch', 'from@xstream.test')");
            // additionalData supplies the value of the Driver placeholder.
            db.Execute("INSERT INTO tblqueue (actiontype, data) VALUES (20, '{\"entityType\":\"RouteStop\",\"entityId\":\"300\",\"actionType\":\"Departed\",\"additionalData\":{\"Driver\":\"Ann\"}}')");

            new StatusAlertProvider().Process(new object[] { db.Instance });

            DataRow mail = db.Query("SELECT * FROM tblmailoutbox").Rows.Cast<DataRow>().Single();
            Assert.Equal("Stop Ware departed", mail["subject"]);
            // A completedtime of 12:00 shows as 05:00: zip 90210 maps to America/Los_Angeles,
            // seven hours behind UTC in July, and messagedateformat renders it as 07/01/2024
            // 05:00.
            Assert.Equal("Left 07/01/2024 05:00 by Ann|Notes:\r\n------\r\nGate code 42\r\n|Base        12.50\r\n".Replace("\r\n", Environment.NewLine), mail["body"]);
            Assert.Equal("pod@xstream.test", mail["toemail"]);
            // The SVG signature is sent as a bitmap, and a BMP file starts with B.
            Assert.Equal("Signature.bmp", mail["attachmentfilename"]);
            Assert.Equal((byte)'B', ((byte[])mail["attachment"])[0]);
            Assert.Equal("Stop Ware departed message sent to pod@xstream.test", db.Query("SELECT newvalue FROM tblaudittrail WHERE orderid = 300").Rows[0][0]);
            Assert.Equal(1, db.Query("SELECT 1 FROM tblqueue WHERE actiontype = 20 AND completed AND success").Rows.Count);
        }

        [Theory]
        [InlineData("pod@xstream.test", "301.pdf", "%PDF")]
        [InlineData("FAX 5551234@fax.xstream.test", "301.tif", "II*")]
        public void StatusAlertAttachesItsReportAsPdfOrForAFaxAsTiff(string emailPod, string attachmentName, string magic)
        {
            // RETURNING gives the new report's id, which the message format below refers to.
            string reportId = db.Query("INSERT INTO tblcustomreportformat (reportname, layoutinfo) VALUES ('Stop', '<ActiveReportsLayout DocumentName=\"Stop report\" />') RETURNING customreportformatid").Rows[0][0].ToString();
            // With executesp set, the message carries the report named by reportformatid; an
            // emailpod that starts with FAX switches the attachment to TIFF.
            db.Execute("DELETE FROM tblmailoutbox; DELETE FROM tblmessageformat; DELETE FROM tblorderroutestops; " +
                "INSERT INTO tblpostalcodetimezone VALUES ('90210', 'America/Los_Angeles') ON CONFLICT DO NOTHING; " +
                "INSERT INTO tblorderroutestops (pkid, orderid, name, zip, completedtime, postdate, emailpod) VALUES (301, 301, 'Dock', '90210', '2024-07-01 12:00', '2024-07-01', @p0); " +
                "INSERT INTO tblmessageformat (emailconfirmationtype, subject, messageformat, returnemailaddress, executesp, executesqltext, reportformatid) VALUES " +
                "(2, 'Stop departed', 'Report attached', 'from@xstream.test', true, 'SELECT name FROM tblorderroutestops WHERE pkid = 301', @p1)", emailPod, reportId);
            db.Execute("INSERT INTO tblqueue (actiontype, data) VALUES (20, '{\"entityType\":\"RouteStop\",\"entityId\":\"301\",\"actionType\":\"Departed\"}')");

            new StatusAlertProvider().Process(new object[] { db.Instance });

            DataRow mail = db.Query("SELECT * FROM tblmailoutbox").Rows.Cast<DataRow>().Single();
            Assert.Equal(attachmentName, mail["attachmentfilename"]);
            // Checks the file signature: %PDF for PDF, II* for little-endian TIFF.
            Assert.StartsWith(magic, System.Text.Encoding.ASCII.GetString((byte[])mail["attachment"], 0, magic.Length));
        }

        [Fact]
        public void DueSubscriptionIsMailedAsCsvAndItsScheduleAdvancesOnce()
        {
            // nextrun is one minute in the past, truncated to the minute, so the schedule is due
            // at once.
            db.Execute("DELETE FROM tblmailoutbox; INSERT INTO tblorder (pkid, reference) VALUES (310, 'REF-310') ON CONFLICT DO NOTHING; " +
                "INSERT INTO tblschedule (pkid, intervalminutes, nextrun) VALUES (310, 60, date_trunc('minute', localtimestamp) - interval '1 minute'); " +
                "INSERT INTO tblquerydefinition (pkid, name, sqltext) VALUES (310, 'Open orders', 'SELECT pkid, reference FROM tblorder WHERE pkid = 310'); " +
                "INSERT INTO tblsubscription (scheduleid, querydefinitionid, email, emailsubject, messageformat) VALUES (310, 310, 'sub@xstream.test', 'Orders', 'See attached[EmailFindResultsNote]')");
            DateTime due = (DateTime)db.Query("SELECT nextrun FROM tblschedule WHERE pkid = 310").Rows[0][0];

            new SubscriptionsProvider().Process(new object[] { db.Instance });

            DataRow mail = null;
            // Polls up to 100 times, 100 ms apart, for the mail and a set lastrun, so the mail may
            // arrive after Process returns.
            for (int i = 0; i < 100 && (mail = db.Query("SELECT m.*, s.nextrun FROM tblmailoutbox m, tblschedule s WHERE s.pkid = 310 AND s.lastrun IS NOT NULL").Rows.Cast<DataRow>().SingleOrDefault()) == null; i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            // The attachment takes its name from the query definition.
            Assert.Equal("Open orders.csv", mail["attachmentfilename"]);
            Assert.Contains("REF-310", System.Text.Encoding.UTF8.GetString((byte[])mail["attachment"]));
            Assert.Equal("See attached ", mail["body"]);
            // The next run is the old due time plus the 60-minute interval: a 10:00 due time gives
            // 11:00, not now plus 60.
            Assert.Equal(due.AddMinutes(60), mail["nextrun"]);
        }

        [Fact]
        public void DatabaseExecutionRunsTheGivenSql()
        {
            // The NDC depth must match before and after, so the provider pops any logging context
            // it pushes.
            int depth = log4net.NDC.Depth;
            new DatabaseExecutionProvider().Process(new object[] { db.Instance, "UPDATE tblprofile SET dispatchemail = 'exec@xstream.test'" });

            Assert.Equal("exec@xstream.test", db.Query("SELECT dispatchemail FROM tblprofile").Rows[0][0]);
            Assert.Equal(depth, log4net.NDC.Depth);
            // Called directly, DatabaseExecution lets a statement that the database rejects throw
            // out of Process.
            Assert.ThrowsAny<Exception>(() => new DatabaseExecution().Process("INSERT INTO tblqueue (actiontype) VALUES (NULL)"));
        }
    }
}
