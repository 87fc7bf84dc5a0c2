/*
 * Runs the service in-process beside a separate host process started from FlowServer.exe. The
 * tests drive the service through its WCF remote-control client, its settings and subscription
 * files, its log files and the database. One ServiceFixture serves the whole Service collection:
 * it writes settings.ini and instances.xml, then calls DoStart once, so every test shares one
 * running service and one set of files. Tests run one at a time, so the shared log and agent
 * status table are never touched by two tests at once. After each test, Dispose clears any ambient
 * transaction the client calls left behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using BLSoft;
using D2_Service;
using D2RemoteControl;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DMan.Tests
{
    /// <summary>The service started as "D2Service.exe -debug" starts it, with a Flow server stand-in beside it.</summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// This fixed port is written into settings.ini, and RemoteAddress and the plain HTTP check
        /// in the start test use the same number.
        /// </summary>
        public readonly int Port = 18181;
        /// <summary>
        /// Picked by FreePort, so it is chosen apart from the service's fixed port.
        /// </summary>
        public readonly int FlowPort = TestEnvironment.FreePort();
        public readonly System.Diagnostics.Process Flow;
        internal readonly D2ServiceCore Service = new D2ServiceCore();

        public ServiceFixture()
        {
            TestEnvironment.Init();
            File.WriteAllText(Path.Combine(TestEnvironment.DataFolder, "settings.ini"),
                $"[Settings]\r\nPort={Port}\r\n[Database]\r\nUserid={TestEnvironment.DbUser}\r\nPassword={TestEnvironment.DbPassword}\r\n");
            File.WriteAllText(Path.Combine(TestEnvironment.DataFolder, "instances.xml"), "<Instances><InstanceSettings><InstanceName>main</InstanceName></InstanceSettings></Instances>");
            // Preferences enabling ReportPulse and AuditAging give the subscription two agents,
            // which is why RunNow expects two status rows.
            Flow = TestEnvironment.StartHost("FlowServer.exe", FlowPort, TestEnvironment.WritePreferences(TestEnvironment.Preferences("SAS", "ReportPulse,AuditAging")));
            // Both files are written above before this call, since the start test expects the
            // service to have read them.
            Service.DoStart();
            // Cleared right after DoStart, which opens the service host on this thread.
            ServiceTests.ClearAmbientTransaction();
            // The start log is kept now, because later tests clear or rewrite the current log
            // file.
            StartLog = File.ReadAllText(ErrorLog.CurrentLogFile);
        }

        public readonly string StartLog;

        public string FlowUrl => $"http://localhost:{FlowPort}";

        public string RemoteAddress => $"http://localhost:{Port}/D2Service/D2Remote/D2Service";

        /// <summary>
        /// Builds a new channel for every call, over WSHttpBinding with security turned off.
        /// </summary>
        public ID2RemoteControl Client() =>
            ChannelFactory<ID2RemoteControl>.CreateChannel(new WSHttpBinding(SecurityMode.None), new EndpointAddress(RemoteAddress));

        public void Dispose()
        {
            // Only the host process is ended here; the service itself is not stopped.
            Flow.Kill();
        }
    }

    /// <summary>
    /// Every test class marked with the Service collection shares this one ServiceFixture instance.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    [Collection("Service")]
    public class ServiceTests : IDisposable
    {
        private readonly ServiceFixture fixture;

        /// <summary>
        /// Mono's ServiceHost.Open and WSHttpBinding client calls leave an ambient transaction on the
        /// calling thread, which the database connections later opened on that thread would join.
        /// </summary>
        internal static void ClearAmbientTransaction()
        {
            System.Transactions.Transaction.Current = null;
        }

        /// <summary>
        /// xUnit disposes the test class after each test, so no test's client calls leave a
        /// transaction for the next one.
        /// </summary>
        public void Dispose()
        {
            ClearAmbientTransaction();
        }

        public ServiceTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Returns empty text when today's log file does not exist.
        /// </summary>
        private static string LogText() => File.Exists(ErrorLog.CurrentLogFile) ? File.ReadAllText(ErrorLog.CurrentLogFile) : string.Empty;

        [Fact]
        public void StartReadsSettingsSeedsSubscriptionsOpensTheRemoteControlAndStopIsLogged()
        {
            // The start message is read from StartLog, taken in the fixture, because other tests
            // may already have cleared the live log.
            Assert.Contains("DMAN DATA MANAGEMENT SERVICE STARTED", fixture.StartLog);
            string settings = File.ReadAllText(Path.Combine(TestEnvironment.DataFolder, "settings.ini"));
            // settings.ini was written without DeleteLogsOlderThan, so the value 10 here was added
            // by the service on start; the log cleanup test relies on it.
            Assert.Contains("DeleteLogsOlderThan=10", settings);
            Assert.Equal("main", Globals.Instances.Single().InstanceName);
            // The fixture never writes Subscriptions.xml, so this entry is expected to come from
            // the service itself.
            Assert.Contains("http://localhost:1", File.ReadAllText(Path.Combine(TestEnvironment.DataFolder, "Subscriptions.xml")));
            var request = (HttpWebRequest)WebRequest.Create($"http://localhost:{fixture.Port}/D2Service/D2Remote");
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            }
            // OnStop is private and is invoked through reflection. DoStart afterwards brings the
            // shared service back for the other tests.
            typeof(D2ServiceCore).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(fixture.Service, null);
            Assert.Contains("DMAN DATA MANAGEMENT SERVICE STOPPED", LogText());
            fixture.Service.DoStart();
        }

        [Fact]
        public void AddUpdateSubscriptionSavesItEncryptedAndGetSubscriptionsReportsIt()
        {
            var client = fixture.Client();
            // The first call uses a trailing slash and other credentials, the second the bare
            // address with the database login. The single entry found below shows that both calls
            // address one subscription and that the second replaced the first's login.
            Assert.True(client.AddUpdateSubscription(fixture.FlowUrl + "/", "someone", "first-secret", "SslMode=None"));
            Assert.True(client.AddUpdateSubscription(fixture.FlowUrl, TestEnvironment.DbUser, TestEnvironment.DbPassword, "SslMode=None"));

            string file = File.ReadAllText(Path.Combine(TestEnvironment.DataFolder, "Subscriptions.xml"));
            Assert.Single(Globals.ReadSubscriptionXml().Where(x => x.ServerName == fixture.FlowUrl));
            // The password must not appear as plain element text in the file, yet
            // ReadSubscriptionXml gives it back decrypted.
            Assert.DoesNotContain(TestEnvironment.DbPassword + "<", file);
            Assert.Equal(TestEnvironment.DbPassword, Globals.ReadSubscriptionXml().First(x => x.ServerName == fixture.FlowUrl).DatabasePassword);

            var item = client.GetSubscriptions().Single(x => x.FlowUrl == fixture.FlowUrl);
            // Status, System and the login come from the live subscription, which reached the host
            // and read its product from the preferences.
            Assert.Equal("RUNNING", item.Status);
            Assert.Equal("SAS", item.System);
            Assert.Equal(TestEnvironment.DbUser, item.DatabaseUser);
            Assert.Equal(TestEnvironment.DbPassword, item.DatabasePassword);
            Assert.Equal("SslMode=None", item.DatabaseParameters);
        }

        [Fact]
        public void TestDatabaseOpensTheSubscriptionsDatabaseWithTheGivenLogin()
        {
            var client = fixture.Client();
            client.AddUpdateSubscription(fixture.FlowUrl, TestEnvironment.DbUser, TestEnvironment.DbPassword, null);
            // TestDatabase finds the subscription with or without a trailing slash. It returns
            // false on a wrong password and for an address with no subscription.
            Assert.True(client.TestDatabase(fixture.FlowUrl, TestEnvironment.DbUser, TestEnvironment.DbPassword, "SslMode=None"));
            Assert.True(client.TestDatabase(fixture.FlowUrl + "/", TestEnvironment.DbUser, TestEnvironment.DbPassword, "SslMode=None"));
            Assert.False(client.TestDatabase(fixture.FlowUrl, TestEnvironment.DbUser, "wrong-password", "SslMode=None"));
            Assert.False(client.TestDatabase("http://unknown.invalid", TestEnvironment.DbUser, TestEnvironment.DbPassword, null));
        }

        [Fact]
        public void RunNowRunsEveryAgentOfTheSubscription()
        {
            var client = fixture.Client();
            client.AddUpdateSubscription(fixture.FlowUrl, TestEnvironment.DbUser, TestEnvironment.DbPassword, null);
            TestEnvironment.Exec("DELETE FROM d2_agent_status");
            // A trailing slash is accepted, and the two status rows match the two agents in the
            // fixture's preferences.
            client.RunNow(fixture.FlowUrl + "/");
            Assert.True(TestEnvironment.WaitFor(() => TestEnvironment.Count("SELECT COUNT(*) FROM d2_agent_status") == 2));
            Assert.StartsWith("G ", TestEnvironment.AgentStatus("Audit Log Cleaner"));

            // A RunNow while a pass is still busy (its audit cleaner held up) waits for that pass.
            using (var locker = new MySqlConnection(TestEnvironment.ConnectionString + ";Pooling=false"))
            {
                locker.Open();
                // With sr_audit write-locked, the audit cleaner blocks, so only the other agent
                // writes its status row.
                new MySqlCommand("LOCK TABLES sr_audit WRITE", locker).ExecuteNonQuery();
                TestEnvironment.Exec("DELETE FROM d2_agent_status");
                client.RunNow(fixture.FlowUrl);
                Assert.True(TestEnvironment.WaitFor(() => TestEnvironment.Count("SELECT COUNT(*) FROM d2_agent_status") == 1));
                TestEnvironment.Exec("DELETE FROM d2_agent_status");
                // This second RunNow writes nothing within 3 seconds while the first pass is still
                // blocked.
                client.RunNow(fixture.FlowUrl);
                Assert.False(TestEnvironment.WaitFor(() => TestEnvironment.Count("SELECT COUNT(*) FROM d2_agent_status") > 0, 3));
            }
            // Once the lock is gone the held-up work finishes, and the status rows come back to
            // two.
            Assert.True(TestEnvironment.WaitFor(() => TestEnvironment.Count("SELECT COUNT(*) FROM d2_agent_status") == 2));
        }

        [Fact]
        public void RemoveSubscriptionDropsItFromTheFileAndTheService()
        {
            var client = fixture.Client();
            // No server answers at this address; the subscription is still added and listed.
            string url = "http://localhost:2";
            client.AddUpdateSubscription(url, "someone", "secret", null);
            Assert.Contains(client.GetSubscriptions(), x => x.FlowUrl == url);
            // Removal also matches with a trailing slash, and removing the same address a second
            // time returns false.
            Assert.True(client.RemoveSubscription(url + "/"));
            Assert.DoesNotContain(Globals.ReadSubscriptionXml(), x => x.ServerName == url);
            Assert.DoesNotContain(client.GetSubscriptions(), x => x.FlowUrl == url);
            Assert.False(client.RemoveSubscription(url));
        }

        [Fact]
        public void ClearCurrentLogEmptiesTodaysLog()
        {
            // The entry written through ErrorLog must be gone from the log after the remote
            // ClearCurrentLog.
            ErrorLog.Log("something to clear");
            fixture.Client().ClearCurrentLog();
            Assert.DoesNotContain("something to clear", LogText());
        }

        [Fact]
        public void LogCleanupDeletesLogsOlderThanTheSetting()
        {
            // The two last-write times straddle the 10-day DeleteLogsOlderThan setting: the file
            // 11 days back is deleted and the one 9 days back is kept.
            string old = Path.Combine(ErrorLog.LogFolder, "DMan_20000101.log"), recent = Path.Combine(ErrorLog.LogFolder, "DMan_recent.log");
            File.WriteAllText(old, "old");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-11));
            File.WriteAllText(recent, "recent");
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-9));
            // The private timer handler is invoked directly with a null sender and null arguments,
            // so the cleanup runs without waiting for its timer.
            typeof(D2ServiceCore).GetMethod("logCleanTmr_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(fixture.Service, new object[] { null, null });
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }

        [Fact]
        public void ReportErrorWritesTheExceptionIntoSrErrors()
        {
            // The message and the context text must land in separate sr_errors columns.
            ErrorLoggerForApps.ReportError(new InvalidOperationException("broken agent"), "while testing", TestEnvironment.ConnectionString);
            Assert.Equal(1L, TestEnvironment.Count("SELECT COUNT(*) FROM sr_errors WHERE err_msg='broken agent' AND err_localmsg='while testing'"));
        }
    }
}
