/*
 * Checks how a subscription instance turns the preferences served by a separate FlowServer.exe
 * host into scheduled agents, and how those agents run. Each subscription test starts the host on
 * a free port with a preferences file, builds a FlowSubscriptionInstance against it, and kills the
 * host in a finally block. The private scheduledEvents list and the private timer_Elapsed handler
 * are reached through reflection, so the tests can read the agent list and drive one timer pass
 * without waiting. The last tests build single agents from TestEnvironment.Subscription to check
 * the pulse and the time-of-day rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BLSoft;
using D2_Service;
using Xunit;

namespace DMan.Tests
{
    public class SubscriptionTests
    {
        public SubscriptionTests()
        {
            TestEnvironment.Init();
        }

        /// <summary>
        /// Returns the instance's own list object, so reads made after a timer pass see any agents
        /// that pass added.
        /// </summary>
        private static List<D2ScheduledEvent> Agents(FlowSubscriptionInstance instance) =>
            (List<D2ScheduledEvent>)typeof(FlowSubscriptionInstance).GetField("scheduledEvents", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(instance);

        /// <summary>One pass of the subscription's one-minute timer.</summary>
        private static void Tick(FlowSubscriptionInstance instance) =>
            typeof(FlowSubscriptionInstance).GetMethod("timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(instance, new object[] { null, null });

        /// <summary>
        /// Returns the agent type names an instance builds for one product and option list, after
        /// checking that it reached RUNNING. The host is killed even when an assert fails.
        /// </summary>
        private static string[] AgentNames(string product, string options)
        {
            int port = TestEnvironment.FreePort();
            var flow = TestEnvironment.StartHost("FlowServer.exe", port, TestEnvironment.WritePreferences(TestEnvironment.Preferences(product, options)));
            try
            {
                using (var instance = new FlowSubscriptionInstance($"http://localhost:{port}", TestEnvironment.DbUser, TestEnvironment.DbPassword, null))
                {
                    Assert.Equal(SubscriptionStatus.RUNNING, instance.Status);
                    return Agents(instance).Select(x => x.GetType().Name).ToArray();
                }
            }
            finally
            {
                flow.Kill();
            }
        }

        [Fact]
        public void SubscriptionBecomesRunningAndRunsTheAgentsItsOptionsCallForWhenDue()
        {
            int port = TestEnvironment.FreePort();
            var flow = TestEnvironment.StartHost("FlowServer.exe", port, TestEnvironment.WritePreferences(
                TestEnvironment.Preferences("VEEPLAY", "ReportPulse,ScheduleAging,ScheduleExtending,NoSuchOption,AssetAging")));
            try
            {
                using (var instance = new FlowSubscriptionInstance($"http://localhost:{port}", TestEnvironment.DbUser, TestEnvironment.DbPassword, null))
                {
                    Assert.Equal(SubscriptionStatus.RUNNING, instance.Status);
                    // NoSuchOption adds no agent, and the four known options yield the four names
                    // in this order.
                    Assert.Equal(new[] { "ReportPulse", "BRAgePrograms", "BRExtendRecurrence", "ExpiredAssetAgent" }, Agents(instance).Select(x => x.GetType().Name));
                    // Waits until every agent has run once and none is still running, so
                    // LastRunTime is settled before the tick.
                    Assert.True(TestEnvironment.WaitFor(() => Agents(instance).All(x => x.LastRunTime.HasValue && !x.IsRunning)));
                    var asset = Agents(instance).Last();
                    DateTime firstRun = asset.LastRunTime.Value;
                    // A timer pass right after the first run leaves the asset agent's LastRunTime
                    // unchanged, since it is not yet due again.
                    Tick(instance);
                    Assert.Equal(firstRun, asset.LastRunTime);
                    Assert.StartsWith("G ", TestEnvironment.AgentStatus("Expired Asset Manager"));
                }
            }
            finally
            {
                flow.Kill();
            }
        }

        [Fact]
        public void ScheduleAgentsFollowTheProduct()
        {
            // The same schedule options give both schedule agents for one product and neither for
            // another, where only ScoreAging yields an agent.
            Assert.Equal(new[] { "ExpiredScheduleAgent", "ExtendRecurrenceAgent" }, AgentNames("SAS", "ScheduleAging,ScheduleExtending"));
            Assert.Equal(new[] { "ExpiredScoreAgent" }, AgentNames("OTHER", "ScheduleAging,ScheduleExtending,ScoreAging"));
        }

        [Fact]
        public void SubscriptionStaysPendingUntilTheFlowServerAnswersWithPreferences()
        {
            int port = TestEnvironment.FreePort();
            ErrorLog.ClearCurrentLog();
            // No host listens on the port yet, so the instance stays CONNECTION_PENDING, logs the
            // failed GetPreferences call and builds no agents.
            using (var instance = new FlowSubscriptionInstance($"http://localhost:{port}", TestEnvironment.DbUser, TestEnvironment.DbPassword, null))
            {
                Assert.Equal(SubscriptionStatus.CONNECTION_PENDING, instance.Status);
                Assert.Contains("FlowConnect::GetPreferences", File.ReadAllText(ErrorLog.CurrentLogFile));
                Assert.Empty(Agents(instance));

                // The host starts with an empty preferences file, and a tick that reaches it but
                // finds no product keeps the instance pending.
                string file = TestEnvironment.WritePreferences(new Dictionary<string, string>());
                var flow = TestEnvironment.StartHost("FlowServer.exe", port, file);
                try
                {
                    Tick(instance);
                    Assert.Equal(SubscriptionStatus.CONNECTION_PENDING, instance.Status);
                    // Writing a product and one option into the same file and ticking again moves
                    // the instance to RUNNING with the single score agent.
                    File.WriteAllLines(file, new[] { "Product=SAS", "SubscriptionOptions=ScoreAging" });
                    Tick(instance);
                    Assert.Equal(SubscriptionStatus.RUNNING, instance.Status);
                    Assert.Single(Agents(instance));
                }
                finally
                {
                    flow.Kill();
                }
            }
        }

        [Fact]
        public void ReportPulseChecksTheSerialOnlyFromFlow13152AndWritesItsStatus()
        {
            int port = TestEnvironment.FreePort();
            var flow = TestEnvironment.StartHost("FlowServer.exe", port, TestEnvironment.WritePreferences(new Dictionary<string, string>()));
            try
            {
                // Logging every message type lets the serial message reach the log whenever it is
                // written.
                ErrorLog.SetLogFilter(ErrorLogType.All);
                ErrorLog.ClearCurrentLog();
                // With the lower Flow version in the preferences the serial message must not
                // appear; with the higher one it does.
                var older = new ReportPulse(TestEnvironment.Subscription(TestEnvironment.Preferences("SAS", "ReportPulse", "13.1.5.1"), $"http://localhost:{port}"));
                older.RunEvent();
                Assert.DoesNotContain("no serial is checked", File.ReadAllText(ErrorLog.CurrentLogFile));

                var pulse = new ReportPulse(TestEnvironment.Subscription(TestEnvironment.Preferences("SAS", "ReportPulse", "13.1.5.2"), $"http://localhost:{port}"));
                pulse.RunEvent();
                Assert.Contains("no serial is checked", File.ReadAllText(ErrorLog.CurrentLogFile));
                // The pulse also writes its watching status and sets its next run one minute after
                // its last.
                Assert.Equal("G Watching for scheduled data cleaning and parsing events ...", TestEnvironment.AgentStatus("DMan Data Management Agent"));
                Assert.Equal(pulse.LastRunTime.Value.AddMinutes(1), pulse.NextRunTime);
            }
            finally
            {
                flow.Kill();
            }
        }

        [Fact]
        public void TimeOfDayPreferenceGivesTheNextSuchTimeAfterTheLastRun()
        {
            var prefs = TestEnvironment.Preferences("SAS", "AuditAging");
            prefs["AuditLogAgeTimeOfDay"] = "04:30:00";
            var agent = new AuditCleanAgent(TestEnvironment.Subscription(prefs));
            // A last run at 01:00 gives 04:30 the same day. A last run at exactly 04:30 gives
            // 04:30 the next day, so the result is always later than the last run.
            Assert.Equal(new DateTime(2026, 3, 1, 4, 30, 0), agent.GetTimeOfDayPreference(new DateTime(2026, 3, 1, 1, 0, 0), "AuditLogAgeTimeOfDay", "02:00:00"));
            Assert.Equal(new DateTime(2026, 3, 2, 4, 30, 0), agent.GetTimeOfDayPreference(new DateTime(2026, 3, 1, 4, 30, 0), "AuditLogAgeTimeOfDay", "02:00:00"));
            // An unreadable value falls back to the 02:00 default: from a 03:00 last run, that is
            // 02:00 the next day.
            prefs["AuditLogAgeTimeOfDay"] = "not a time";
            agent = new AuditCleanAgent(TestEnvironment.Subscription(prefs));
            Assert.Equal(new DateTime(2026, 3, 2, 2, 0, 0), agent.GetTimeOfDayPreference(new DateTime(2026, 3, 1, 3, 0, 0), "AuditLogAgeTimeOfDay", "02:00:00"));
        }
    }
}
