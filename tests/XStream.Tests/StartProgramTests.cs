/*
 * Runs whole program cycles against the shared database fixture. It seeds a due recurring task, a
 * pending queue entry and a plugin folder, then calls Program.RunCycle twice from a temporary
 * working directory. Afterwards it checks that the task's stored procedure ran, its schedule moved
 * forward, the queue entry was tried but not completed, and the profile's dispatch email was
 * filled in.
 */
using System;
using System.Data;
using System.IO;
using LordeVan.XStream;
using Xunit;

namespace XStream.Tests
{
    /// <summary>
    /// Tests in the Database collection share one DatabaseFixture and are not run in parallel with
    /// each other.
    /// </summary>
    [Collection("Database")]
    public class StartProgramTests
    {
        private readonly DatabaseFixture db;

        public StartProgramTests(DatabaseFixture db)
        {
            this.db = db;
        }

        [Fact]
        public void ACycleRunsTheTasksTheQueueAndTheProcessorsOfTheInstance()
        {
            // Clearing the email first means the last assertion can only pass if the cycle wrote
            // it.
            db.Execute("UPDATE tblprofile SET dispatchemail = NULL");
            string configType = RecurringTaskTests.Config(db, null, null, "StoredProcedure", "EXEC spPostRecurringOrders '2031-03-04', 77, 'cycle'");
            // A nextrun one minute in the past makes the schedule due on the first cycle.
            int schedule = (int)db.Query("INSERT INTO tblschedule (nextrun) VALUES (localtimestamp - interval '1 minute') RETURNING pkid").Rows[0][0];
            db.Execute("INSERT INTO tblrecurringtask (taskname, scheduleid, exporttype, configtype) VALUES ('CycleTask', @p0, 16, @p1)", schedule, configType);
            // Nothing is expected to answer on loopback port 9, so delivery should fail and the
            // entry should stay open.
            int queueId = (int)db.Query("INSERT INTO tblqueue (actiontype, configtype, url, data, contenttype) VALUES (22, @p0, 'http://127.0.0.1:9/none', 'x', 'text/plain') RETURNING queueid", configType).Rows[0][0];

            // A file that is no assembly fails the plugin import; the cycle goes on and keeps the files until all are imported.
            string current = Environment.CurrentDirectory;
            string plugins = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Plugins")).FullName;
            File.WriteAllBytes(Path.Combine(plugins, "AAA.plugin.dll"), new byte[300]);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExamplePlugin.plugin.dll"), Path.Combine(plugins, "ExamplePlugin.plugin.dll"));
            // The parent of Plugins becomes the working directory, so the cycle finds the folder
            // by a relative path.
            Environment.CurrentDirectory = Path.GetDirectoryName(plugins);
            try
            {
                Program.RunCycle();
                Assert.Equal(2, Directory.GetFiles(plugins).Length);
                File.Delete(Path.Combine(plugins, "AAA.plugin.dll"));
                Program.RunCycle();
                Assert.Empty(Directory.GetFiles(plugins));
            }
            finally
            {
                // The working directory is restored before the temporary tree is deleted, even
                // when an assertion fails.
                Environment.CurrentDirectory = current;
                Directory.Delete(Path.GetDirectoryName(plugins), true);
            }

            // 77 and 'cycle' are the arguments in the configured EXEC, so exactly one row means
            // the task posted once across both cycles.
            Assert.Equal(1, db.Query("SELECT 1 FROM tblpostingcall WHERE businessunitid = 77 AND createdby = 'cycle'").Rows.Count);
            Assert.True((bool)db.Query("SELECT nextrun > localtimestamp FROM tblschedule WHERE pkid = @p0", schedule).Rows[0][0]);
            DataRow entry = db.Query("SELECT completed, numattempts FROM tblqueue WHERE queueid = @p0", queueId).Rows[0];
            Assert.False((bool)entry["completed"]);
            // Exactly one attempt is recorded after the two cycles.
            Assert.Equal(1, entry["numattempts"]);
            Assert.Equal("cycle@xstream.test", db.Query("SELECT dispatchemail FROM tblprofile").Rows[0][0]);
        }
    }
}
