/*
 * Sets up the state every test shares: a temp data folder for this process, exported as DMAN_DATA,
 * and a dman_test database rebuilt from schema.sql in the test output folder. The static
 * constructor does this once, the first time any member is used; calling the empty Init is enough
 * to trigger it. The remaining helpers run SQL on fresh connections, build preferences and
 * subscriptions for the test database, pick ports, launch host programs under mono and poll for
 * conditions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using D2_Service;
using MySql.Data.MySqlClient;

namespace DMan.Tests
{
    /// <summary>
    /// One data folder (DMAN_DATA), one MariaDB test database and helpers to run the host stand-ins.
    /// The database login comes from DMAN_DB_USER and DMAN_DB_PASSWORD (defaults Updater / dman).
    /// </summary>
    static class TestEnvironment
    {
        /// <summary>
        /// The process id in the folder name keeps concurrent runs apart.
        /// </summary>
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "dman-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string DbUser = Environment.GetEnvironmentVariable("DMAN_DB_USER") ?? "Updater";
        public static readonly string DbPassword = Environment.GetEnvironmentVariable("DMAN_DB_PASSWORD") ?? "dman";
        public const string DbName = "dman_test";

        static TestEnvironment()
        {
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("DMAN_DATA", DataFolder);
            // Set before any test writes to the log.
            BLSoft.ErrorLog.LogFileUsePID = false;
            // No database is named because dman_test is dropped and recreated on this connection.
            using (var conn = new MySqlConnection($"server=127.0.0.1;user id={DbUser};password={DbPassword}"))
            {
                conn.Open();
                // One multi-statement command; USE makes schema.sql run inside the new database,
                // and the drop removes data from earlier runs.
                new MySqlCommand($"DROP DATABASE IF EXISTS {DbName}; CREATE DATABASE {DbName}; USE {DbName}; " + File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")), conn).ExecuteNonQuery();
            }
        }

        public static void Init()
        {
        }

        /// <summary>
        /// AutoEnlist=false keeps helper connections out of any ambient TransactionScope, so their
        /// reads and writes stand apart from the code under test.
        /// </summary>
        public static string ConnectionString => $"server=127.0.0.1;database={DbName};user id={DbUser};password={DbPassword};AutoEnlist=false";

        public static object Scalar(string sql)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                // ExecuteScalar gives the first column of the first row, or null when there are no
                // rows.
                return new MySqlCommand(sql, conn).ExecuteScalar();
            }
        }

        /// <summary>
        /// Convert.ToInt64(null) is 0, so a query that returns no rows counts as 0.
        /// </summary>
        public static long Count(string sql) => Convert.ToInt64(Scalar(sql));

        public static int Exec(string sql, params object[] values)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                var cmd = new MySqlCommand(sql, conn);
                // Values bind by position as @p0, @p1, …; for example Exec("UPDATE t SET a=@p0
                // WHERE id=@p1", "x", 5).
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>The preferences a Flow server would send for the test database.</summary>
        public static Dictionary<string, string> Preferences(string product, string options, string flowVersion = "14.12.2.4") => new Dictionary<string, string>
        {
            { "Product", product }, { "SubscriptionOptions", options }, { "FlowVersion", flowVersion },
            { "DatabaseServer", "127.0.0.1" }, { "DatabasePort", "3306" }, { "DatabaseName", DbName }
        };

        /// <summary>A subscription to the test database holding the given preferences, as the Flow server hands them over.</summary>
        public static D2Subscription Subscription(Dictionary<string, string> preferences, string flowUrl = "http://localhost:1")
        {
            var subscription = new D2Subscription(flowUrl, DbUser, DbPassword, null);
            // Each dictionary pair becomes one FlowPreferenceItem, so keys cannot repeat.
            foreach (var pair in preferences) subscription.Preferences.Add(new FlowPreferenceItem { Key = pair.Key, Value = pair.Value });
            return subscription;
        }

        public static string AgentStatus(string agent) =>
            (string)Scalar($"SELECT CONCAT(status, ' ', message) FROM d2_agent_status WHERE agent='{agent}'");

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port; the listener is stopped before
            // returning so the caller can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts a stand-in program (FlowServer.exe, UpdateServer.exe) under mono and waits for its port.</summary>
        public static Process StartHost(string exe, int port, string file)
        {
            // The host gets the port and the file as arguments; stdout is redirected so its first
            // line can be read.
            var process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe)}\" {port} \"{file}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the host prints its first line, which serves as its ready signal.
            process.StandardOutput.ReadLine();
            return process;
        }

        public static string WritePreferences(Dictionary<string, string> preferences)
        {
            // The GUID gives every call its own file.
            string file = Path.Combine(DataFolder, "preferences-" + Guid.NewGuid().ToString("N") + ".txt");
            var lines = new List<string>();
            foreach (var pair in preferences) lines.Add(pair.Key + "=" + pair.Value);
            File.WriteAllLines(file, lines);
            return file;
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Polls every 100 ms, so seconds=5 means 50 tries, followed by one last check; with 0
            // the condition is checked once.
            for (int i = 0; i < seconds * 10; i++)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }
    }
}
