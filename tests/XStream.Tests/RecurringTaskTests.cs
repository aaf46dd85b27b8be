/*
 * Runs recurring tasks the way the host does. RunTask stores an appSettings configuration, a
 * schedule due a minute ago and a tblrecurringtask row tying them to an export type. It then
 * fetches that schedule's row from HostBatchProvider.GetPendingBatches and passes it to
 * RunSingleBatch. Outcome reads back whether NextRun moved into the future and what LastResult
 * holds, which the tests compare with the side effects each task type leaves in the database or
 * the file system.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using LordeVan.XStream.Library;
using Xunit;

namespace XStream.Tests
{
    [Collection("Database")]
    public class RecurringTaskTests
    {
        private readonly DatabaseFixture db;

        public RecurringTaskTests(DatabaseFixture db)
        {
            this.db = db;
            db.Use();
        }

        /// <summary>A new configuration holding the given appSettings keys; returns its ConfigType.</summary>
        internal static string Config(DatabaseFixture db, int? exportType, string pluginExportType, params string[] keyValues)
        {
            // Twelve hex digits of a new Guid keep config types unique across tests sharing the
            // database.
            string configType = "C" + Guid.NewGuid().ToString("N").Substring(0, 12);
            db.Execute("INSERT INTO tblimportexportconfig (configtype, configxml, exporttype, pluginexporttype) VALUES (@p0, @p1, @p2, @p3)",
                configType, SettingsXml(keyValues), exportType, pluginExportType);
            return configType;
        }

        /// <summary>The ConfigXML (an appSettings document) holding the given keys and values.</summary>
        internal static string SettingsXml(params string[] keyValues)
        {
            string xml = "<appSettings>";
            // Arguments come in key/value pairs. An odd count makes keyValues[i + 1] run past the
            // end and throw.
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                // Only values are escaped, so quotes, ampersands and angle brackets in commands
                // stay valid XML; keys are inserted as given.
                xml += string.Format("<add key=\"{0}\" value=\"{1}\" />", keyValues[i], SecurityElement.Escape(keyValues[i + 1]));
            }
            return xml + "</appSettings>";
        }

        /// <summary>Adds a due task, runs its row of spGetPendingRecurringExports as the start does and returns its schedule.</summary>
        internal static int RunTask(DatabaseFixture db, int exportType, string pluginExportType, params string[] keyValues)
        {
            string configType = Config(db, null, null, keyValues);
            // NextRun one minute in the past makes the schedule due, so GetPendingBatches returns
            // it.
            int schedule = (int)db.Query("INSERT INTO tblschedule (nextrun) VALUES (localtimestamp - interval '1 minute') RETURNING pkid").Rows[0][0];
            db.Execute("INSERT INTO tblrecurringtask (taskname, scheduleid, exporttype, pluginexporttype, configtype) VALUES ('Task' || @p0, @p0, @p1, @p2, @p3)",
                schedule, exportType, pluginExportType, configType);
            // Filtering on this schedule ignores other due tasks in the shared database. Single
            // throws unless exactly one row matches.
            DataRow row = new HostBatchProvider().GetPendingBatches(db.Instance).Select("ScheduleID = " + schedule).Single();
            new HostBatchProvider().RunSingleBatch(new object[] { row, db.Instance, new PluginErrorEmailController() });
            return schedule;
        }

        /// <summary>Whether the schedule's NextRun has moved into the future, and its LastResult.</summary>
        internal static Tuple<bool, string> Outcome(DatabaseFixture db, int schedule)
        {
            // True here means NextRun was advanced past now; a failed run that keeps NextRun
            // leaves it false.
            DataRow row = db.Query("SELECT nextrun > localtimestamp, lastresult FROM tblschedule WHERE pkid = @p0", schedule).Rows[0];
            return Tuple.Create((bool)row[0], row[1] as string);
        }

        [Fact]
        public void StoredProcedureTaskRunsItsSql()
        {
            // Export type 16 runs the StoredProcedure text as SQL. The procedure's effect is a
            // tblpostingcall row carrying the given date, unit and user.
            int schedule = RunTask(db, 16, null, "StoredProcedure", "EXEC spPostRecurringOrders '2030-01-02', 42, 'sqltask'");

            Assert.Equal(1, db.Query("SELECT 1 FROM tblpostingcall WHERE businessunitid = 42 AND createdby = 'sqltask' AND postdate = '2030-01-02'").Rows.Count);
            Assert.Equal(Tuple.Create(true, (string)null), Outcome(db, schedule));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ShellCommandTaskRunsInItsWorkingDirectory(bool workingDirectoryGiven)
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            string other = Directory.CreateDirectory(Path.Combine(folder, "work")).FullName;
            string script = Path.Combine(folder, "write.sh");
            // The script writes its working directory into the file named by its first argument.
            // Because out.txt is a relative path, it lands in whatever directory the task ran in.
            File.WriteAllText(script, "#!/bin/sh\npwd > \"$1\"\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            try
            {
                int schedule = workingDirectoryGiven
                    ? RunTask(db, 17, null, "ShellCommand", script, "Arguments", "out.txt", "WorkingDirectory", other, "Timeout", "30")
                    : RunTask(db, 17, null, "ShellCommand", script, "Arguments", "out.txt", "Timeout", "30");

                // Without WorkingDirectory, the task runs in the folder that holds the script.
                string expected = workingDirectoryGiven ? other : folder;
                Assert.Equal(expected, File.ReadAllText(Path.Combine(expected, "out.txt")).Trim());
                Assert.Equal(Tuple.Create(true, (string)null), Outcome(db, schedule));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void PostingTaskPostsEachUnitOnceForTheOffsetDay()
        {
            // Worked parsing: "7,x;3 7" splits on comma, semicolon and space. The non-number x is
            // dropped and the duplicate 7 posted once, giving units 3 and 7. Each unit is posted
            // once per posting type, and DayOffset -1 makes the post date yesterday.
            int schedule = RunTask(db, 19, null, "BusinessUnits", "7,x;3 7", "PostingTypes", "Routed, OnDemand", "DayOffset", "-1");

            DataTable calls = db.Query("SELECT procname, businessunitid, postdate FROM tblpostingcall WHERE createdby = 'X Stream' ORDER BY pkid");
            Assert.Equal(new[] { "spPostContractsByDay 3", "spPostRecurringOrders 3", "spPostContractsByDay 7", "spPostRecurringOrders 7" },
                calls.Rows.Cast<DataRow>().Select(r => r[0] + " " + r[1]));
            Assert.All(calls.Rows.Cast<DataRow>(), r => Assert.Equal(DateTime.Today.AddDays(-1), (DateTime)r[2]));
            Assert.True(Outcome(db, schedule).Item1);
        }

        /// <summary>A unit whose posting call fails in the database is the task's result; the other units are still posted.</summary>
        [Fact]
        public void PostingTaskReportsAUnitThatFails()
        {
            // NOT VALID adds the check without testing existing rows, so only new calls for unit
            // 13 fail.
            db.Execute("ALTER TABLE tblpostingcall ADD CONSTRAINT nounit13 CHECK (businessunitid <> 13) NOT VALID");
            try
            {
                int schedule = RunTask(db, 19, null, "BusinessUnits", "13,14", "PostingTypes", "Routed");

                Assert.Equal(1, db.Query("SELECT 1 FROM tblpostingcall WHERE businessunitid = 14 AND createdby = 'X Stream'").Rows.Count);
                Tuple<bool, string> outcome = Outcome(db, schedule);
                Assert.False(outcome.Item1);
                Assert.StartsWith("BusinessUnitID 13: ", outcome.Item2);
                Assert.Contains("nounit13", outcome.Item2);
            }
            finally
            {
                db.Execute("ALTER TABLE tblpostingcall DROP CONSTRAINT nounit13");
                // Removes the unit-14 call this test made, leaving tblpostingcall as it was.
                db.Execute("DELETE FROM tblpostingcall WHERE businessunitid = 14");
            }
        }

        [Fact]
        public void QueuePostProcessorTaskRemapsMatchingHostsAndCompletesTheRest()
        {
            // Export type 12 and a plugin export type are the values a matching entry should be
            // moved to.
            string mapped = Config(db, 12, "EXAMPLEQUEUE");
            int matching = (int)db.Query("INSERT INTO tblqueue (actiontype, url) VALUES (21, 'orders.example.com') RETURNING queueid").Rows[0][0];
            int other = (int)db.Query("INSERT INTO tblqueue (actiontype, url) VALUES (21, 'other.example.com') RETURNING queueid").Rows[0][0];

            // Each setting's key is a host and its value a config type. Entries whose URL matches
            // a key take that configuration; "Unrelated" matches no entry.
            int schedule = RunTask(db, 21, null, "orders.example.com", mapped, "Unrelated", "x");

            DataRow remapped = db.Query("SELECT actiontype, configtype, completed FROM tblqueue WHERE queueid = @p0", matching).Rows[0];
            // The matching entry takes the mapped config's export type 12 and its config type, and
            // stays open so that export can run it. The other entry is closed as a success with
            // its action type kept.
            Assert.Equal(new object[] { 12, mapped, false }, remapped.ItemArray);
            DataRow completed = db.Query("SELECT actiontype, completed, success FROM tblqueue WHERE queueid = @p0", other).Rows[0];
            Assert.Equal(new object[] { 21, true, true }, completed.ItemArray);
            Assert.True(Outcome(db, schedule).Item1);
        }

        /// <summary>
        /// A thrown error records its message and keeps NextRun; a non-fatal one (the stored-procedure
        /// tool wraps database errors) advances NextRun and records its message; a task that cannot be
        /// set up records why.
        /// </summary>
        [Theory]
        [InlineData(17, "ShellCommand", "/nonexistent/program", false, "program")]
        [InlineData(16, "StoredProcedure", "EXEC spNoSuchProcedure", true, "spnosuchprocedure")]
        [InlineData(16, "Unrelated", "x", false, "Required X Stream Definition setting not provided: StoredProcedure")]
        public void ScheduleRecordsFailures(int exportType, string key, string value, bool advanced, string result)
        {
            // The three cases are: a program that cannot start (NextRun kept), a procedure the
            // database rejects (NextRun advanced), and a StoredProcedure task configured without
            // that key (NextRun kept).
            int schedule = RunTask(db, exportType, null, key, value);

            Tuple<bool, string> outcome = Outcome(db, schedule);
            Assert.Equal(advanced, outcome.Item1);
            Assert.Contains(result, outcome.Item2, StringComparison.OrdinalIgnoreCase);
        }
    }
}
