/*
 * Exercises CxtbllAccess against the shared test database. It covers typed and null
 * stored-procedure parameters, batches that return more than one result set, procedure calls built
 * from literal arguments, and how the list of SQL Server instances is built from registry
 * settings. Results are read back with the fixture's direct PostgreSQL queries, not through
 * CxtbllAccess. The registry test writes its own machine-wide values and clears the class's cached
 * statics through ResetInstances before each reading. At the end it restores both registry keys
 * and the fixture's TEST registration, so later tests in the collection see the setup they expect.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using LordeVan.XStream.Library;
using LordeVan.XStream.Stubs.SqlServer;
using Microsoft.Win32;
using Xunit;

namespace XStream.Tests
{
    /// <summary>
    /// Joining this collection gives the tests the one shared DatabaseFixture, and xUnit never runs
    /// tests of one collection in parallel. That matters here because CxtbllAccess keeps static
    /// state and the registry test rewrites machine-wide keys.
    /// </summary>
    [Collection("Database")]
    public class CxtbllAccessTests
    {
        private const string SettingsKey = "SOFTWARE\\QuavoTec";
        private const string InstancesKey = "SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names\\SQL";

        private readonly DatabaseFixture db;

        public CxtbllAccessTests(DatabaseFixture db)
        {
            this.db = db;
            // xUnit builds a new instance of the class for every test, so this selects TEST before
            // each test, including after the registry test has changed the selection.
            db.Use();
        }

        [Fact]
        public void FetchSPSendsTypedParametersAndNulls()
        {
            // 300 bytes that wrap at 256: values 0 to 255, then 0 to 43 again, so the column must
            // carry more than one full byte range intact.
            byte[] attachment = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            // Sends a length of -1, non-ASCII text in a VarChar, DBNull for a value that must
            // arrive as SQL NULL, and a binary value; the asserts below read each one back.
            new CxtbllAccess().FetchSP("spInsertMailOutbox", new List<Parameter>
            {
                new Parameter("@ReturnEmailAddress", SqlDbType.VarChar, "from@xstream.test", 250),
                new Parameter("@ToEmail", SqlDbType.VarChar, "typed@xstream.test", -1),
                new Parameter("@Subject", SqlDbType.VarChar, "Zoë café", 250),
                new Parameter("@CCEmailAddress", SqlDbType.VarChar, DBNull.Value, 100),
                new Parameter("@Attachment", SqlDbType.VarBinary, attachment, -1),
            });

            // Reads the row straight from PostgreSQL, where column names are lower case; Rows[0]
            // throws if the procedure inserted nothing for this address.
            DataRow row = db.Query("SELECT subject, ccemailaddress, attachment FROM tblmailoutbox WHERE toemail = 'typed@xstream.test'").Rows[0];
            Assert.Equal("Zoë café", row["subject"]);
            Assert.True(row.IsNull("ccemailaddress"));
            Assert.Equal(attachment, (byte[])row["attachment"]);
        }

        [Fact]
        public void FetchNonSPReturnsEveryResultSet()
        {
            // Two statements run in one batch and only the second uses the parameter, so the
            // result must hold one table per SELECT, in order.
            DataSet ds = new CxtbllAccess().FetchNonSP("SELECT dbversion FROM tblprofile WITH (NOLOCK); SELECT @Name AS name",
                new List<Parameter> { new Parameter("@Name", SqlDbType.VarChar, "second", 50) });

            Assert.Equal(2, ds.Tables.Count);
            // Needs a row in tblprofile; the registry test empties that table only inside a try
            // and puts the rows back in its finally.
            Assert.False(string.IsNullOrEmpty(ds.Tables[0].Rows[0]["dbversion"].ToString()));
            Assert.Equal("second", ds.Tables[1].Rows[0]["name"]);
        }

        [Fact]
        public void FetchGenericDataTableSPCallsTheProcedureWithLiteralArguments()
        {
            // PostgreSQL syntax, because the fixture talks to the database directly; ON CONFLICT
            // DO NOTHING keeps the insert from failing if a conflicting row is already there.
            db.Execute("INSERT INTO tblimportexportconfig (configtype, configxml, exporttype) VALUES ('GENERIC', '<appSettings />', 12) ON CONFLICT DO NOTHING");

            // The first element names the procedure and each later one is passed as written, so a
            // string argument carries its own SQL quotes, as in 'GENERIC'.
            DataTable table = new CxtbllAccess().FetchGenericDataTableSP(new[] { "spGetImportExportConfig", "'GENERIC'" });

            Assert.Equal("<appSettings />", table.Rows[0]["ConfigXML"]);
            // Every argument after the first reaches the procedure too.
            Assert.Single(new CxtbllAccess().FetchGenericDataSetSP(new[] { "spCheckSPParamExist", "'spGetVelveTiaData'", "'@Event'" }).Tables[0].Rows);
        }

        [Fact]
        public void RegistryNamesOneServerOrTheHostedInstances()
        {
            string port = db.ConnectionString.Split(',', ';')[1];
            // Saves both keys before they change; ReadRegistry gives null for a missing key, so
            // finally can tell a key to recreate from one to leave absent.
            Dictionary<string, string> settings = ReadRegistry(SettingsKey), instances = ReadRegistry(InstancesKey);
            try
            {
                // Non-hosted case: the hosted flag is empty and Server carries host and port, so
                // the instance list is expected to be exactly that one Server string.
                WriteRegistry(SettingsKey, new Dictionary<string, string> { { "Provider", "SQLOLEDB" }, { "Server", "127.0.0.1," + port }, { "InitCatalog", "xstream" }, { "User", "xstream" }, { "PW", "xstream" }, { "SYRADEXHosted", "" } });
                // The instance list is cached in statics, so every registry change is followed by
                // ResetInstances before the list is read again.
                ResetInstances();
                Assert.Equal(new[] { "127.0.0.1," + port }, CxtbllAccess.SQLServerInstances);
                // Selecting the listed name and calling a procedure checks that the name also
                // resolves to a working connection.
                CxtbllAccess.Instance = CxtbllAccess.SQLServerInstances[0];
                Assert.Single(new CxtbllAccess().FetchSP("spGetServerTime").Tables[0].Rows);

                // No instance when the registry lacks the catalog, or the profile table its row.
                WriteRegistry(SettingsKey, new Dictionary<string, string> { { "InitCatalog", "" } });
                ResetInstances();
                Assert.Empty(CxtbllAccess.SQLServerInstances);
                WriteRegistry(SettingsKey, new Dictionary<string, string> { { "InitCatalog", "xstream" } });
                // Copies the profile rows aside before emptying the table, because other tests
                // read dbversion and dispatchemail from it.
                db.Execute("CREATE TABLE tblprofile_kept AS SELECT * FROM tblprofile; DELETE FROM tblprofile");
                try
                {
                    ResetInstances();
                    Assert.Empty(CxtbllAccess.SQLServerInstances);
                }
                finally
                {
                    db.Execute("INSERT INTO tblprofile SELECT * FROM tblprofile_kept; DROP TABLE tblprofile_kept");
                }

                // Hosted case: the flag is 1 and Server has no port. WriteRegistry only overwrites
                // the named values, so InitCatalog and the rest stay from the earlier writes.
                WriteRegistry(SettingsKey, new Dictionary<string, string> { { "Server", "127.0.0.1" }, { "SYRADEXHosted", "1" } });
                WriteRegistry(InstancesKey, new Dictionary<string, string> { { "INSTA", "MSSQL.1" }, { "INSTB", "MSSQL.2" } });
                ResetInstances();
                // While the StandIn browser is open, both instance names resolve to the fixture's
                // port, so the connection made inside the block reaches the test database.
                using (StandIn.Browser(new Dictionary<string, int> { { "INSTA", int.Parse(port) }, { "INSTB", int.Parse(port) } }))
                {
                    // Sorted so that the assert does not depend on the order in which the
                    // instances are listed.
                    Assert.Equal(new[] { "INSTA", "INSTB" }, CxtbllAccess.SQLServerInstances.OrderBy(i => i));
                    CxtbllAccess.Instance = "INSTB";
                    Assert.Single(new CxtbllAccess().FetchSP("spGetServerTime").Tables[0].Rows);
                }
            }
            finally
            {
                // With false, DeleteSubKeyTree returns quietly when the key is absent, so a key
                // that did not exist before the test is simply removed.
                Registry.LocalMachine.DeleteSubKeyTree(SettingsKey, false);
                Registry.LocalMachine.DeleteSubKeyTree(InstancesKey, false);
                if (settings != null)
                {
                    WriteRegistry(SettingsKey, settings);
                }
                if (instances != null)
                {
                    WriteRegistry(InstancesKey, instances);
                }
                ResetInstances();
                // ResetInstances replaced the class's connection-string dictionary, so the
                // constructor call the fixture made at setup is repeated to keep TEST usable for
                // later tests.
                new CxtbllAccess(db.ConnectionString, db.Instance);
            }
        }

        /// <summary>
        /// The key's values, or null when it doesn't exist, so that a machine set up for runs gets them back.
        /// </summary>
        private static Dictionary<string, string> ReadRegistry(string key)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key))
            {
                // OpenSubKey returns null for a missing key and ?. passes that null on; otherwise
                // each value is stored as its ToString text.
                return registryKey?.GetValueNames().ToDictionary(name => name, name => registryKey.GetValue(name).ToString());
            }
        }

        private static void WriteRegistry(string key, Dictionary<string, string> values)
        {
            // CreateSubKey opens the key for writing and creates it if needed. Names not in values
            // keep their data, which the partial writes in the registry test rely on.
            using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key))
            {
                foreach (KeyValuePair<string, string> value in values)
                {
                    registryKey.SetValue(value.Key, value.Value);
                }
            }
        }

        /// <summary>
        /// Forgets the instances CxtbllAccess loaded, so that the next use reads the registry again.
        /// </summary>
        private static void ResetInstances()
        {
            // Every cached piece is cleared: the instance list, the connection strings, the hosted
            // flag, the selection and the hosted connection string, so no old value survives into
            // the next reading.
            SetStatic("lstSQLServerInstances", null);
            SetStatic("dConnectionStrings", new Dictionary<string, string>());
            SetStatic("Hosted", false);
            SetStatic("_Instance", null);
            SetStatic("_SyradexConnString", null);
        }

        private static void SetStatic(string name, object value)
        {
            // GetField returns null for a renamed or missing field, so SetValue then throws and
            // the test fails at once.
            typeof(CxtbllAccess).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }
    }
}
