/*
 * Tests the push notification provider's handling of tblqueue rows with ActionType 23, all for
 * work order 900. Delivered notifications are read back as JSON files from the folder named by the
 * PushSharpDeliveryFolder app setting; Android payloads are told apart by registration_ids and iOS
 * payloads by deviceToken. The constructor clears queue entries of that type, registered users,
 * sent records and the delivery folder, so each test sees only what it sets up. Tests cover
 * delivery to registered devices, direct recipients given in the url column, skipped repeats,
 * tokenless or recently notified drivers, and the retry limit.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using LordeVan.XStream.Library.Internal;
using Newtonsoft.Json.Linq;
using Xunit;

namespace XStream.Tests
{
    [Collection("Database")]
    public class PushNotificationTests
    {
        private const string IosToken = "a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c6d7e8f90";
        private const string Message = "{\"message\":\"Workorder 900 was updated\",\"id\":\"900\",\"entityAction\":\"UPDATED\",\"entityType\":\"WORKORDER\"}";

        private readonly DatabaseFixture db;
        private readonly string folder = Path.GetFullPath(ConfigurationManager.AppSettings["PushSharpDeliveryFolder"]);

        public PushNotificationTests(DatabaseFixture db)
        {
            this.db = db;
            db.Use();
            db.Execute("DELETE FROM tblqueue WHERE actiontype = 23; DELETE FROM tblws_authenticatedusers; DELETE FROM tblpushnotificationsent");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        private void Queue(string driver, string data, string url = null, int numAttempts = 0)
        {
            // The driver goes into remoteusername, and url can carry a recipient device's JSON
            // directly.
            db.Execute("INSERT INTO tblqueue (orderid, actiontype, contenttype, data, remoteusername, url, numattempts) VALUES (900, 23, 'WORKORDER', @p0, @p1, @p2, @p3)",
                data, driver, url, numAttempts);
        }

        private void Register(int userId, string auth, DateTime? expires = null)
        {
            // userid and workerid both get userId; a missing expiry is stored as NULL.
            db.Execute("INSERT INTO tblws_authenticatedusers (userid, workerid, authenticationdata, expirationtime) VALUES (@p0, @p0, @p1, @p2)",
                userId, auth, (object)expires ?? DBNull.Value);
        }

        private JObject[] Sent()
        {
            // No folder means nothing was delivered, so an empty array is returned.
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(f => JObject.Parse(File.ReadAllText(f))).ToArray() : new JObject[0];
        }

        private static void Process()
        {
            new PushNotificationsProvider().Process(new object[] { "TEST" });
        }

        [Fact]
        public void QueuedNotificationsReachEachRegisteredDeviceAndAreRecorded()
        {
            Register(501, "{\"PushToken\":\"gcm-token-501\",\"DeviceType\":\"Android\",\"AppVersion\":\"3.1\"}");
            Register(502, "{\"PushToken\":\"" + IosToken + "\",\"DeviceType\":\"iOS\",\"AppVersion\":\"3.1\"}");
            // Expired an hour ago, so 503 must receive nothing.
            Register(503, "{\"PushToken\":\"gcm-token-503\",\"DeviceType\":\"Android\"}", DateTime.Now.AddHours(-1));
            Queue("501", Message);
            Queue("502", Message);
            Queue("503", Message);

            Process();

            JObject[] sent = Sent();
            // Only the two unexpired registrations get a notification: one Android, one iOS.
            Assert.Equal(2, sent.Length);
            JObject gcm = sent.Single(s => s["registration_ids"] != null);
            Assert.Equal("gcm-token-501", (string)gcm["registration_ids"][0]);
            Assert.Equal("Workorder 900 was updated", (string)gcm["data"]["message"]);
            JObject apns = sent.Single(s => s["deviceToken"] != null);
            Assert.Equal(IosToken, (string)apns["deviceToken"]);
            Assert.Equal("Workorder 900 was updated", (string)apns["payload"]["aps"]["alert"]);
            Assert.Equal("default", (string)apns["payload"]["aps"]["sound"]);
            Assert.Equal("UPDATED", (string)apns["payload"]["entityAction"]);
            Assert.Equal("900", (string)apns["payload"]["id"]);
            // Only devices that were notified are recorded in tblpushnotificationsent.
            Assert.Equal(new[] { 501, 502 }, db.Query("SELECT userid FROM tblpushnotificationsent WHERE entitytype = 'WORKORDER' ORDER BY userid").Rows.Cast<System.Data.DataRow>().Select(r => (int)r[0]));
            // All three entries, including the one for the expired driver, end completed and
            // successful.
            Assert.Equal(3, db.Query("SELECT 1 FROM tblqueue WHERE actiontype = 23 AND completed AND success").Rows.Count);
        }

        [Fact]
        public void DirectRecipientIsSentToWithoutRegistration()
        {
            // 504 has no registration; its device comes from the url column.
            Queue("504", "{\"message\":\"You were logged out\",\"id\":\"7\",\"entityAction\":\"LOGOUT\",\"entityType\":\"DRIVER\"}",
                "{\"PushToken\":\"old-device\",\"DeviceType\":\"ANDROID\"}");

            Process();

            Assert.Equal("old-device", (string)Assert.Single(Sent())["registration_ids"][0]);
            // A direct send leaves no tblpushnotificationsent row.
            Assert.Equal(0, db.Query("SELECT 1 FROM tblpushnotificationsent").Rows.Count);
        }

        [Fact]
        public void RepeatsAndTokenlessOrRecentlyNotifiedDriversAreSkipped()
        {
            Register(505, "{\"PushToken\":\"gcm-token-505\",\"DeviceType\":\"ANDROID\"}");
            // An empty push token means 506 gets nothing.
            Register(506, "{\"PushToken\":\"\",\"DeviceType\":\"ANDROID\"}");
            Register(507, "{\"PushToken\":\"gcm-token-507\",\"DeviceType\":\"ANDROID\"}");
            // 507 already has a sent record for WORKORDER/UPDATED, so it is skipped.
            db.Execute("INSERT INTO tblpushnotificationsent (userid, entitytype, entityaction) VALUES (507, 'WORKORDER', 'UPDATED')");
            Queue("505", Message);
            // A duplicate entry for 505 yields no second notification.
            Queue("505", Message);
            Queue("506", Message);
            Queue("507", Message);

            Process();

            Assert.Equal("gcm-token-505", (string)Assert.Single(Sent())["registration_ids"][0]);
            // All four entries are completed, including the skipped ones.
            Assert.Equal(4, db.Query("SELECT 1 FROM tblqueue WHERE actiontype = 23 AND completed").Rows.Count);
        }

        [Theory]
        [InlineData(0, 1, false)]
        [InlineData(11, 12, true)]
        [InlineData(0, 1, false, "Workorder 900 was updated", null)]
        public void AFailedEntryIsRetriedAndGivenUpAfterElevenAttempts(int attempts, int expectedAttempts, bool givenUp, string data = Message, string url = "not a device")
        {
            Queue("508", data, url, attempts);

            Process();

            System.Data.DataRow row = db.Query("SELECT numattempts, completed, success, lastresult FROM tblqueue WHERE actiontype = 23").Rows[0];
            Assert.Equal(expectedAttempts, row["numattempts"]);
            Assert.Equal(givenUp, row["completed"]);
            Assert.StartsWith("Error processing queue row", (string)row["lastresult"]);
            if (givenUp)
            {
                // Success is checked only for a given-up entry; a retried entry's success flag is
                // not asserted.
                Assert.False((bool)row["success"]);
            }
        }
    }
}
