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

        private static List<D2ScheduledEvent> Agents(FlowSubscriptionInstance instance) =>
            (List<D2ScheduledEvent>)typeof(FlowSubscriptionInstance).GetField("scheduledEvents", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(instance);

        [Fact]
        public void ReportPulseChecksTheSerialFromFlow13152AndWritesItsStatus()
        {
            int port = TestEnvironment.FreePort();
            var flow = TestEnvironment.StartHost("FlowServer.exe", port, TestEnvironment.WritePreferences(new Dictionary<string, string>()));
            try
            {
                ErrorLog.SetLogFilter(ErrorLogType.All);
                var preferences = TestEnvironment.Preferences("SAS", "ReportPulse", "13.1.5.2");
                var subscription = TestEnvironment.Subscription(preferences, $"http://localhost:{port}");
                var pulse = new ReportPulse(subscription);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                pulse.RunEvent();
                Console.WriteLine("pulse took " + watch.ElapsedMilliseconds);
                Assert.Contains("no serial is checked", File.ReadAllText(ErrorLog.CurrentLogFile));
                Assert.Equal("G Watching for scheduled data cleaning and parsing events ...", TestEnvironment.AgentStatus("DMan Data Management Agent"));
                Assert.Equal(pulse.LastRunTime.Value.AddMinutes(1), pulse.NextRunTime);
            }
            finally
            {
                flow.Kill();
            }
        }
    
        [Fact]
        public void SubscriptionBecomesRunningAndGetsTheAgentsItsOptionsCallFor()
        {
            int port = TestEnvironment.FreePort();
            var flow = TestEnvironment.StartHost("FlowServer.exe", port, TestEnvironment.WritePreferences(
                TestEnvironment.Preferences("VEEPLAY", "ReportPulse,ScheduleAging,ScheduleExtending,NoSuchOption,AssetAging")));
            try
            {
                using (var instance = new FlowSubscriptionInstance($"http://localhost:{port}", TestEnvironment.DbUser, TestEnvironment.DbPassword, null))
                {
                    Assert.Equal(SubscriptionStatus.RUNNING, instance.Status);
                    Assert.Equal(new[] { "ReportPulse", "BRAgePrograms", "BRExtendRecurrence", "ExpiredAssetAgent" }, Agents(instance).Select(x => x.GetType().Name));
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    Assert.True(TestEnvironment.WaitFor(() => Agents(instance).All(x => x.LastRunTime.HasValue), 60));
                    Console.WriteLine("first pass " + watch.ElapsedMilliseconds);
                    instance.RunNow();
                    watch.Restart();
                    Assert.True(TestEnvironment.WaitFor(() => Agents(instance).All(x => x.LastRunTime.HasValue), 60));
                    Console.WriteLine("second pass " + watch.ElapsedMilliseconds);
                }
            }
            finally
            {
                flow.Kill();
            }
        }
    }
}
