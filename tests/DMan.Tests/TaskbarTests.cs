using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BLSoft;
using D2_Taskbar;
using Xunit;

namespace DMan.Tests
{
    /// <summary>The tray program's jobs through D2TaskbarApplicationContext's own handlers (needs a display).</summary>
    [Collection("Service")]
    public class TaskbarTests : IDisposable
    {
        /// <summary>
        /// Shared collection fixture; only its FlowPort is used here, by the settings test.
        /// </summary>
        private readonly ServiceFixture service;
        /// <summary>
        /// Read by the update host; SetAvailableVersion rewrites it, and the update test changes it
        /// mid-test and expects the new version to be reported.
        /// </summary>
        private readonly string products = Path.Combine(TestEnvironment.DataFolder, "products.txt");
        private readonly System.Diagnostics.Process updateServer;
        /// <summary>
        /// Every xdg-open call appends its arguments here as one line.
        /// </summary>
        private readonly string opened = Path.Combine(TestEnvironment.DataFolder, "opened.txt");

        public TaskbarTests(ServiceFixture service)
        {
            this.service = service;
            // Written before StartHost so the host finds the file when it starts.
            SetAvailableVersion("9.9.9.9");
            updateServer = TestEnvironment.StartHost("UpdateServer.exe", 18091, products);
            // The desktop's opener: a recording xdg-open first on the PATH.
            string bin = Path.Combine(TestEnvironment.DataFolder, "bin");
            Directory.CreateDirectory(bin);
            // The path is single-quoted inside the script so a folder name with spaces still
            // works.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$@\" >> '{opened}'\n");
            // Waits for chmod so the script is executable before any handler can run it.
            System.Diagnostics.Process.Start("chmod", $"+x \"{Path.Combine(bin, "xdg-open")}\"").WaitForExit();
            // xUnit builds a new instance for every test, and this check keeps PATH from gaining
            // another copy of the folder each time.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            // Removed so that File.Exists(opened) only becomes true once this test's handler opens
            // something.
            File.Delete(opened);
        }

        public void Dispose()
        {
            updateServer.Kill();
            ServiceTests.ClearAmbientTransaction();
        }

        /// <summary>
        /// Fields are product|version|release-notes URL|setup URL on a single line.
        /// </summary>
        private void SetAvailableVersion(string version) =>
            File.WriteAllText(products, $"DMan Data Management|{version}|http://localhost:18091/notes.html|http://localhost:18091/setup.exe\n");

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelt field fails with
        /// NullReferenceException.
        /// </summary>
        private static object Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        /// <summary>
        /// Calls a private handler with a null sender and EventArgs.Empty; any exception it throws
        /// arrives wrapped in TargetInvocationException.
        /// </summary>
        private static void Click(D2TaskbarApplicationContext context, string handler) =>
            typeof(D2TaskbarApplicationContext).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(context, new object[] { null, EventArgs.Empty });

        /// <summary>
        /// Runs a handler; each modal dialog it opens is described ("type: caption: text"), handed to
        /// work, then closed with the answer given.
        /// </summary>
        private static List<string> WithDialogs(Action handler, DialogResult answer = DialogResult.OK, Action<Form> work = null)
        {
            var seen = new List<string>();
            // This is the Windows Forms timer, so its Tick runs on the UI thread inside the modal
            // loop of whatever ShowDialog the handler is blocked in.
            var timer = new Timer { Interval = 300 };
            timer.Tick += (sender, e) =>
            {
                // Stopped while the forms are handled so work cannot be re-entered by another
                // tick; restarted afterwards to catch later dialogs from the same handler.
                timer.Stop();
                // Forms with a DialogResult already set are closing, so each dialog is recorded
                // once. ToList takes a snapshot because answering a form changes OpenForms.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !f.IsDisposed && f.DialogResult == DialogResult.None).ToList())
                {
                    // Forms with a private msgbox_text field report it; any other form reports its
                    // labels joined by spaces.
                    var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form)
                               ?? string.Join(" ", form.Controls.OfType<Label>().Select(l => l.Text));
                    seen.Add($"{form.GetType().Name}: {form.Text}: {text}");
                    work?.Invoke(form);
                    // Setting DialogResult on a modal form ends its ShowDialog with that value.
                    form.DialogResult = answer;
                }
                timer.Start();
            };
            timer.Start();
            try
            {
                handler();
            }
            finally
            {
                // Disposed even when the handler throws, so the timer cannot answer dialogs in a
                // later test.
                timer.Dispose();
            }
            // Entries are in the order the dialogs were found; the list is empty if the handler
            // opened none.
            return seen;
        }

        private static void Pump(int milliseconds)
        {
            // Wall-clock bound: Pump(500) turns the loop roughly 25 times at 20 ms each.
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < until)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        [Fact]
        public void StartShowsTheTrayIconAndMenuAndAlertsToANewerVersion()
        {
            var context = new D2TaskbarApplicationContext();
            Assert.True(((NotifyIcon)Field(context, "trayIcon")).Visible);
            var menu = (Telerik.WinControls.UI.RadContextMenu)Field(context, "trayIconContextMenu");
            // The null entries are items whose Text is null.
            Assert.Equal(new[] { "Settings ...", null, "Logs", "Report A Bug", null, "Contact Harbor Vale ...", "Open Release Notes", "Check For Updates", null, "About", null, "Exit" },
                menu.Items.Select(x => x.Text));
            Pump(500);
            var alert = (Telerik.WinControls.UI.RadDesktopAlert)Field(context, "desktopAlert");
            Assert.True(alert.Popup.Visible);
            Assert.Equal(new[] { "Download Update", "Open Release Notes" }, alert.ButtonItems.Select(x => x.Text));
            alert.Popup.Close();
        }

        [Fact]
        public void MenuClosesByItselfTenSecondsAfterItOpens()
        {
            var context = new D2TaskbarApplicationContext();
            var menu = (Telerik.WinControls.UI.RadContextMenu)Field(context, "trayIconContextMenu");
            menu.Show(new System.Drawing.Point(10, 10));
            // Strip is a private property of the drop-down, read to see whether the menu is really
            // shown.
            var strip = (ContextMenuStrip)menu.DropDown.GetType().GetProperty("Strip", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(menu.DropDown);
            // Visible after 9 s but hidden by 11.5 s, which brackets a ten-second close.
            Pump(9000);
            Assert.True(strip.Visible);
            Pump(2500);
            Assert.False(strip.Visible);
        }

        [Fact]
        public void SettingsListsAddsTestsRunsAndRemovesSubscriptionsThroughTheService()
        {
            var context = new D2TaskbarApplicationContext();
            string url = $"http://localhost:{service.FlowPort}";
            var results = new List<string>();
            // All settings work runs inside the dialog while it is open; Cancel then closes it.
            var seen = WithDialogs(() => Click(context, "settingsToolStripMenuItem_Click"), DialogResult.Cancel, form =>
            {
                var settings = (FormSettings)form;
                // Added with a trailing slash, yet results[0] is expected to contain the URL
                // without it, so AddUpdate must drop the slash.
                settings.flowUrlBox.Text = url + "/";
                settings.userBox.Text = TestEnvironment.DbUser;
                settings.passwordBox.Text = TestEnvironment.DbPassword;
                settings.parametersBox.Text = "SslMode=None";
                settings.AddUpdate();
                results.Add(string.Join(",", settings.subscriptionList.Items.Cast<ListViewItem>().Select(i => i.Text)));
                settings.flowUrlBox.Text = url;
                settings.TestDatabase();
                results.Add(settings.statusLabel.Text);
                settings.RunNow();
                results.Add(settings.statusLabel.Text);
                // A second subscription is added and then removed, so Remove's effect is checked
                // without touching the first one.
                settings.flowUrlBox.Text = "http://localhost:3";
                settings.AddUpdate();
                settings.Remove();
                results.Add(string.Join(",", settings.subscriptionList.Items.Cast<ListViewItem>().Select(i => i.Text)));
            });
            // The test and run results go to statusLabel, so the settings form is the only dialog.
            Assert.Single(seen);
            Assert.Contains(url, results[0].Split(','));
            Assert.Equal("The database login works", results[1]);
            Assert.Equal("Running every agent of " + url, results[2]);
            Assert.DoesNotContain("http://localhost:3", results[3].Split(','));
        }

        [Fact]
        public void LogsMenuShowsTodaysLogAndClearsItThroughTheService()
        {
            var context = new D2TaskbarApplicationContext();
            // Logging first makes sure today's log file exists before it is opened.
            ErrorLog.Log("a line for the taskbar");
            Click(context, "readLogMenuItem_Click");
            // The opener runs as a separate process, so its record is polled for up to 5 s.
            Assert.True(TestEnvironment.WaitFor(() => File.Exists(opened), 5));
            Assert.Contains(ErrorLog.CurrentLogFile, File.ReadAllText(opened));
            Click(context, "clearLogMenuItem_Click");
            // Checked right after the click, so clearing must be finished when the handler
            // returns.
            Assert.DoesNotContain("a line for the taskbar", File.ReadAllText(ErrorLog.CurrentLogFile));
        }

        [Fact]
        public void ContactHandsTheContactAddressToTheDesktop()
        {
            var context = new D2TaskbarApplicationContext();
            Click(context, "contactUsMenuItem_Click");
            Assert.True(TestEnvironment.WaitFor(() => File.Exists(opened), 5));
            Assert.Contains("http://www.harborvale.example/contact", File.ReadAllText(opened));
        }

        [Fact]
        public void CheckForUpdatesOpensTheUpdateDialogOrSaysUpToDate()
        {
            var context = new D2TaskbarApplicationContext();
            var seen = WithDialogs(() => Click(context, "checkForUpdatesMenuItem_Click"));
            Assert.Equal(new[] { "FormUpdate: DMan Data Management Update: Version 9.9.9.9 of DMan Data Management is available." }, seen);
            // An older version on offer must produce the up-to-date message; EndsWith skips the
            // type and caption prefix.
            SetAvailableVersion("0.0.0.1");
            seen = WithDialogs(() => Click(context, "checkForUpdatesMenuItem_Click"));
            Assert.Single(seen);
            Assert.EndsWith("DMan Data Management is up to date.", seen[0]);
        }

        [Fact]
        public void AboutShowsTheProductAndExitAsksFirst()
        {
            var context = new D2TaskbarApplicationContext();
            Assert.StartsWith("FormAbout: About ", WithDialogs(() => Click(context, "aboutToolStripMenuItem_Click")).Single());
            var trayIcon = (NotifyIcon)Field(context, "trayIcon");
            // Answering No to the confirmation must leave the application running, shown by the
            // tray icon staying visible.
            Assert.EndsWith("This will shutdown the DMan Taskbar! Are you sure?", WithDialogs(() => Click(context, "exitToolStripMenuItem_Click"), DialogResult.No).Single());
            Assert.True(trayIcon.Visible);
        }
    }
}
