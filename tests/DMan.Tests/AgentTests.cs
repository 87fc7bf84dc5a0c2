/*
 * These tests run each cleaning agent once against a live MariaDB database reached through
 * TestEnvironment. Each test seeds rows whose date columns are set relative to NOW(), builds a
 * D2Subscription from TestEnvironment.Preferences with any overrides it needs, and calls RunEvent.
 * It then checks the rows left, the matching sr_audit entries and the status text read back with
 * TestEnvironment.AgentStatus. The tests share one database, so a test empties the tables it
 * counts before seeding them, and any test that renames a table or changes replica settings undoes
 * the change in a finally block.
 */
using System;
using System.Collections.Generic;
using D2_Service;
using Xunit;

namespace DMan.Tests
{
    /// <summary>Each cleaning agent, created as FlowSubscriptionInstance creates it, on seeded MariaDB rows.</summary>
    public class AgentTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Init runs before each test, not once per
        /// class.
        /// </summary>
        public AgentTests()
        {
            TestEnvironment.Init();
        }

        /// <summary>
        /// The preferences arguments are read as key, value pairs, each overriding one entry: for
        /// example ("EventRemovalTime", "1") sets that one key. The count must be even, or reading
        /// the value of the last key runs past the end of the array.
        /// </summary>
        private static D2Subscription Subscription(string product = "SAS", string flowVersion = "14.12.2.4", params string[] preferences)
        {
            var prefs = TestEnvironment.Preferences(product, string.Empty, flowVersion);
            for (int i = 0; i < preferences.Length; i += 2) prefs[preferences[i]] = preferences[i + 1];
            return TestEnvironment.Subscription(prefs);
        }

        /// <summary>
        /// Seed first deletes every row in the table, then inserts one row per age with only that
        /// column set, to NOW() plus the interval: "-4 MONTH" gives a date four months back, and "1
        /// DAY" gives one a day ahead. Table, column and ages go into the SQL as text.
        /// </summary>
        private static void Seed(string table, string column, params string[] ages)
        {
            TestEnvironment.Exec($"DELETE FROM {table}");
            foreach (string age in ages) TestEnvironment.Exec($"INSERT INTO {table} ({column}) VALUES (DATE_ADD(NOW(), INTERVAL {age}))");
        }

        /// <summary>
        /// The default condition 1=1 makes the count cover every row.
        /// </summary>
        private static long Rows(string table, string where = "1=1") => TestEnvironment.Count($"SELECT COUNT(*) FROM {table} WHERE {where}");

        /// <summary>
        /// The LIKE pattern finds the text anywhere inside aud_event, so the expected text can be a
        /// fragment of the event line.
        /// </summary>
        private static long AuditRows(string audClass, string audType, string text) =>
            Rows("sr_audit", $"aud_class='{audClass}' AND aud_type='{audType}' AND aud_event LIKE '%{text}%'");

        [Fact]
        public void AuditCleanAgentDeletesAuditAndErrorRowsOlderThanTheMonthsKept()
        {
            // The 4-month audit row goes and the 1-month row stays, while in sr_errors the 4-month
            // row goes and both the 2-month and 1-day rows stay. The default number of months kept
            // therefore falls between 2 and 4 for both tables.
            Seed("sr_audit", "aud_date", "-4 MONTH", "-1 MONTH");
            Seed("sr_errors", "err_date", "-4 MONTH", "-2 MONTH", "-1 DAY");
            var agent = new AuditCleanAgent(Subscription());
            agent.RunEvent();
            Assert.Equal(1, Rows("sr_audit"));
            Assert.Equal(2, Rows("sr_errors"));
            Assert.Equal("G 1 audit, 1 error log items have been cleaned", TestEnvironment.AgentStatus("Audit Log Cleaner"));
            Assert.NotNull(agent.LastRunTime);
        }

        [Fact]
        public void ABadPreferenceValueIsReportedAsARedStatus()
        {
            Seed("sr_audit", "aud_date", "-4 MONTH");
            // A non-numeric value for AuditLogMonthsPreserve makes the run fail before deleting
            // anything. The row stays, the status starts with R followed by the parse error
            // message, and IsRunning is false again afterwards.
            var agent = new AuditCleanAgent(Subscription("SAS", "14.12.2.4", "AuditLogMonthsPreserve", "three"));
            agent.RunEvent();
            Assert.Equal(1, Rows("sr_audit"));
            Assert.StartsWith("R Input string was not in a correct format", TestEnvironment.AgentStatus("Audit Log Cleaner"));
            Assert.False(agent.IsRunning);
        }

        [Fact]
        public void IISLogCleanReportsWhatItCleaned()
        {
            // Nothing is seeded here, and the test expects zero logs cleaned, under the default of
            // one month.
            new IISLogClean(Subscription()).RunEvent();
            Assert.Equal("G 0 IIS log(s) older than 1 Month(s) have been cleaned", TestEnvironment.AgentStatus("IIS Log Cleaner"));
        }

        [Fact]
        public void ReplicationMonitorReportsRedWhenTheServerIsNoReplicaOrItsIOThreadIsDown()
        {
            // The replica credentials are the test database's own, so the agent connects to the
            // same server. That server is not yet a replica, and the first run reports that no
            // backup status can be read.
            var agent = new BLDatabaseReplicationStatus(Subscription("SAS", "14.12.2.4", "ReplicationSlaveLocation", "127.0.0.1",
                "ReplicationSlaveUser", TestEnvironment.DbUser, "ReplicationSlavePassword", TestEnvironment.DbPassword));
            agent.RunEvent();
            Assert.StartsWith("R Unable to retrieve backup status.", TestEnvironment.AgentStatus("Replication Monitor"));

            // This makes the server a replica without starting replication, so its IO thread is
            // not running when the second run checks. RESET SLAVE ALL in the finally block removes
            // these settings so later tests again see a server that is not a replica.
            TestEnvironment.Exec("CHANGE MASTER TO MASTER_HOST='127.0.0.1', MASTER_PORT=1, MASTER_USER='nobody'");
            try
            {
                agent.RunEvent();
                Assert.StartsWith("R The backup system replication agent IO thread is not running.", TestEnvironment.AgentStatus("Replication Monitor"));
            }
            finally
            {
                TestEnvironment.Exec("RESET SLAVE ALL");
            }
        }

        [Fact]
        public void BRAgeProgramsAgesSchedulesAndDeletesUnavailableResourcesWithoutRecentSchedule()
        {
            foreach (string table in new[] { "bug", "bumper", "lower3rd", "`next`", "program", "next_schedule", "bumper_schedule", "lower3rd_schedule", "program_schedule", "sr_audit" })
                TestEnvironment.Exec($"DELETE FROM {table}");
            // Both bug_schedule rows point at bug 2. Bug 1 is unavailable with no schedule, bug 2
            // is unavailable but has the 1-day schedule, and bug 3 is available. After the run,
            // only bug 1 is gone, and only the 2-month schedule row has been aged out.
            Seed("bug_schedule", "start", "-2 MONTH", "-1 DAY");
            TestEnvironment.Exec("INSERT INTO bug (id, available) VALUES (1, 0), (2, 0), (3, 1)");
            TestEnvironment.Exec("UPDATE bug_schedule SET bugID=2");
            Seed("master_schedule", "startTime", "-2 MONTH", "-2 MONTH", "-1 DAY");
            // The id is read through a derived table because MariaDB does not let an UPDATE select
            // from the table it is updating directly. This marks the oldest seeded row as
            // recurring, and that mark sets it apart from the other 2-month row.
            TestEnvironment.Exec("UPDATE master_schedule SET recurrenceRule='rule', resourceID=9 WHERE id=(SELECT MIN(id) FROM (SELECT id FROM master_schedule) m)");
            // Of these two rows with NOW() as start time, the run removes the resourceTypeID 1 row
            // and keeps the type 4 row. That removal plus one other brings master_schedule from
            // five rows to three.
            TestEnvironment.Exec("INSERT INTO master_schedule (resourceID, resourceTypeID, startTime) VALUES (1, 1, NOW()), (1, 4, NOW())");
            Seed("snipe_named", "expiry", "-1 DAY", "1 DAY");

            new BRAgePrograms(Subscription("VEEPLAY")).RunEvent();

            Assert.Equal(1, Rows("bug_schedule"));
            Assert.Equal(new long[] { 0, 1, 1 }, new[] { Rows("bug", "id=1"), Rows("bug", "id=2"), Rows("bug", "id=3") });
            Assert.Equal(0, Rows("master_schedule", "resourceID=1 AND resourceTypeID=1"));
            Assert.Equal(3, Rows("master_schedule"));
            Assert.Equal(1, Rows("snipe_named"));
            Assert.Equal(1, AuditRows("Process", "Remove", "1 bug_schedule items older than 1 MONTH"));
            Assert.Equal("G Removed 2 programs that are no longer available or scheduled", TestEnvironment.AgentStatus("Expired Program Manager"));
        }

        [Fact]
        public void ExpiredScheduleAgentAgesTheTablesItsFlowVersionHas()
        {
            foreach (string table in new[] { "program_schedule", "program_schedule_master", "named_asset_schedule", "named_asset_schedule_master", "sponsor_spot_schedule_master", "event_schedule", "sr_audit" })
                TestEnvironment.Exec($"DELETE FROM {table}");
            Seed("program_schedule", "start", "-2 MONTH", "-1 DAY");
            Seed("program_schedule_master", "start", "-2 MONTH", "-2 MONTH");
            TestEnvironment.Exec("UPDATE program_schedule_master SET recurrenceRule='rule' LIMIT 1");
            Seed("sponsor_spot_schedule", "start", "-2 MONTH");
            Seed("channel_segment_schedule", "start", "-2 MONTH");
            // REPLACE inserts the row, or overwrites a row that has the same key, so the later
            // count of zero shows the agent deleted it.
            TestEnvironment.Exec("REPLACE INTO d2_agent_status (agent, status) VALUES ('Expired Program Manager', 'G')");

            new ExpiredScheduleAgent(Subscription("SAS", "12.4.3.2")).RunEvent();

            Assert.Equal(1, Rows("program_schedule"));
            Assert.Equal(1, Rows("program_schedule_master", "recurrenceRule IS NOT NULL"));
            Assert.Equal(1, Rows("program_schedule_master"));
            Assert.Equal(1, Rows("sponsor_spot_schedule"));
            Assert.Equal(1, Rows("channel_segment_schedule"));
            Assert.Equal(1, AuditRows("SERVICE", "DELETE", "1 program_schedule items older than 1 MONTH"));
            Assert.Equal(0, Rows("d2_agent_status", "agent='Expired Program Manager'"));
            Assert.Equal("G Removed 2 schedule items older than 1 month", TestEnvironment.AgentStatus("Expired Schedule Manager"));

            new ExpiredScheduleAgent(Subscription("SAS", "13.5.3.2")).RunEvent();
            Assert.Equal(0, Rows("sponsor_spot_schedule"));
            Assert.Equal(0, Rows("channel_segment_schedule"));
        }

        [Fact]
        public void ExpiredScheduleAgentRollsBackEveryTableWhenOneStatementFails()
        {
            Seed("program_schedule", "start", "-2 MONTH");
            // Renaming event_schedule away makes one of the agent's statements fail. The old
            // program_schedule row then survives, showing the earlier deletes were rolled back,
            // and the status still starts with G but reports 0 removed. The finally block restores
            // the name so later tests find the table.
            TestEnvironment.Exec("RENAME TABLE event_schedule TO event_schedule_away");
            try
            {
                new ExpiredScheduleAgent(Subscription()).RunEvent();
            }
            finally
            {
                TestEnvironment.Exec("RENAME TABLE event_schedule_away TO event_schedule");
            }
            Assert.Equal(1, Rows("program_schedule"));
            Assert.Equal("G Removed 0 schedule items older than 1 month", TestEnvironment.AgentStatus("Expired Schedule Manager"));
        }

        [Fact]
        public void ExpiredScoreAgentDeletesScoresExpiredLongerThanTheRemovalTime()
        {
            // The row expired 5 hours ago goes and the one expired 3 hours ago stays, so the
            // default removal time lies between 3 and 5 hours.
            Seed("score", "expires", "-5 HOUR", "-3 HOUR");
            TestEnvironment.Exec("DELETE FROM sr_audit");
            new ExpiredScoreAgent(Subscription()).RunEvent();
            Assert.Equal(1, Rows("score"));
            Assert.Equal(1, AuditRows("SYSTEM", "DELETED", "[CLEAN] 1 expired score items"));
            Assert.Equal("G 1 expired scores were removed", TestEnvironment.AgentStatus("Expired Score Manager"));
        }

        [Fact]
        public void ExpiredStoryAgentDeletesStoriesExpiredLongerThanTheRemovalTime()
        {
            // The rows expired 5 and 7 hours ago go and the one expired 1 hour ago stays, which
            // places the default removal time between 1 and 5 hours.
            Seed("story", "expires", "-5 HOUR", "-7 HOUR", "-1 HOUR");
            TestEnvironment.Exec("DELETE FROM sr_audit");
            new ExpiredStoryAgent(Subscription()).RunEvent();
            Assert.Equal(1, Rows("story"));
            Assert.Equal(1, AuditRows("SYSTEM", "DELETED", "[CLEAN] 2 expired story items"));
            Assert.Equal("G 2 stories and associated media were expired", TestEnvironment.AgentStatus("Expired Story Manager"));
        }

        [Fact]
        public void ElectionCleanAgentDeletesOldCandidatesNoChoiceUses()
        {
            Seed("elc_candidate", "lastModified", "-4 MONTH", "-4 MONTH", "-1 MONTH");
            TestEnvironment.Exec("DELETE FROM elc_choice");
            // Only the lowest-id candidate gets a choice, so of the two 4-month candidates that
            // one is kept. The other is deleted, and the 1-month candidate is newer than the 3
            // months named in the audit line.
            TestEnvironment.Exec("INSERT INTO elc_choice (candidateID) SELECT MIN(id) FROM elc_candidate");
            TestEnvironment.Exec("DELETE FROM sr_audit");
            new ElectionCleanAgent(Subscription()).RunEvent();
            Assert.Equal(2, Rows("elc_candidate"));
            Assert.Equal(1, AuditRows("SYSTEM", "DELETED", "[CLEAN] 1 elc_candidate items older than 3 MONTH"));
            Assert.Equal("G 1 unused candidates have been cleaned", TestEnvironment.AgentStatus("Election Cleaner"));
        }

        [Fact]
        public void ExpiredEventAgentDeletesEventsExpiredLongerThanTheRemovalTime()
        {
            Seed("event", "expires", "-5 HOUR", "-2 HOUR");
            // With EventRemovalTime set to 1, events expired 5 and 2 hours ago are both past the
            // limit, so the table ends up empty.
            new ExpiredEventAgent(Subscription("SAS", "14.12.2.4", "EventRemovalTime", "1")).RunEvent();
            Assert.Equal(0, Rows("event"));
            Assert.Equal("G 2 events were found to be expired", TestEnvironment.AgentStatus("Expired Event Manager"));
        }

        [Fact]
        public void ValidateClosingsAgentPutsExpiredClosingsOfflineFromFlow81222()
        {
            Seed("closing_institution", "validUntil", "-1 HOUR", "1 HOUR");
            TestEnvironment.Exec("UPDATE closing_institution SET output=1");
            new ValidateClosingsAgent(Subscription("SAS", "8.12.2.1")).RunEvent();
            Assert.Equal(2, Rows("closing_institution", "output=1"));
            Assert.Equal("G Closings Validated Successfully", TestEnvironment.AgentStatus("Validate Closings Manager"));

            new ValidateClosingsAgent(Subscription("SAS", "8.12.2.2")).RunEvent();
            Assert.Equal(1, Rows("closing_institution", "output=1 AND validUntil > NOW()"));
            Assert.Equal(1, Rows("closing_institution", "output=1"));
            Assert.Equal("G 1 Closing(s) put offline that are no longer valid", TestEnvironment.AgentStatus("Validate Closings Manager"));
        }

        [Fact]
        public void AsRunCleanAgentDeletesAsRunRowsOlderThanTheMonthsKept()
        {
            // With 6 months kept, the 7-month asrun row and both the 7- and 8-month promo_asrun
            // rows go, while the 5-month asrun row stays, which gives the "1 asrun, 2 promo"
            // status.
            Seed("asrun", "start", "-7 MONTH", "-5 MONTH");
            Seed("promo_asrun", "startTime", "-7 MONTH", "-8 MONTH");
            new AsRunCleanAgent(Subscription()).RunEvent();
            Assert.Equal(1, Rows("asrun"));
            Assert.Equal(0, Rows("promo_asrun"));
            Assert.Equal("G 1 asrun, 2 promo asrun log items older than 6 months have been cleaned", TestEnvironment.AgentStatus("AsRun Cleaner"));
        }

        [Fact]
        public void ExpiredAssetAgentDeletesExpiredNamedAssets()
        {
            // A named asset expired only a minute ago is already removed, while one expiring a day
            // ahead stays.
            Seed("named_asset", "expiry", "-1 MINUTE", "1 DAY");
            TestEnvironment.Exec("DELETE FROM sr_audit");
            new ExpiredAssetAgent(Subscription()).RunEvent();
            Assert.Equal(1, Rows("named_asset"));
            Assert.Equal(1, AuditRows("SERVICE", "DELETE", "[CLEAN] 1 expired named_asset items"));
            Assert.Equal("G 1 expired assets were removed", TestEnvironment.AgentStatus("Expired Asset Manager"));
        }
    }
}
