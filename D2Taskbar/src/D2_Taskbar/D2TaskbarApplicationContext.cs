/*
 * Runs the tray application: a notify icon whose click opens a themed Telerik context menu of
 * settings, log, support, release-note, update and exit actions, plus a desktop alert offering the
 * installer when a newer build is published. The constructor resolves the product name and running
 * version and captures a Windows Forms synchronization context. It then builds the menu and starts
 * the timers, so every later step can rely on those values. A daily timer asks CheckForUpdates
 * whether the product is current and stores the answer in a lock-guarded flag; an hourly timer
 * posts to the UI thread, which reads that flag and shows the alert. A third timer closes the menu
 * ten seconds after it opens unless it closes first, and two static helpers stop and start a
 * Windows service with a timeout.
 */
namespace D2_Taskbar
{
    using System;
    using System.Windows.Forms;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.ServiceProcess;

    using BLSoft;
    using MineRia;

    using Telerik.WinControls;
    using Telerik.WinControls.UI;
    using Telerik.WinControls.Themes;

    class D2TaskbarApplicationContext : ApplicationContext
    {
        /// <summary>
        /// Captured on the constructing thread so the thread-pool timer callbacks can Post UI work
        /// back to it; the handlers skip posting when it is null.
        /// </summary>
        private System.Threading.SynchronizationContext uiThreadContext = null;
        NotifyIcon trayIcon = null;
        private RadContextMenu trayIconContextMenu = null;
        private RadMenuItem closeMenuItem = null;
        private RadMenuItem settingsMenuItem = null;
        private RadMenuItem aboutMenuItem = null;
        private RadMenuItem checkForUpdatesMenuItem = null;
        private RadMenuItem releaseNotesMenuItem = null;
        private RadMenuItem contactUsMenuItem = null;
        private RadMenuItem reportBugMenuItem = null;
        private RadMenuItem logsMenuItem = null;
        private RadMenuItem readLogMenuItem = null;
        private RadMenuItem clearLogMenuItem = null;
        private RadMenuItem restartServiceMenuItem = null;
        private RadMenuItem downloadUpdateMenuItem = null;
        private RadMenuSeparatorItem separatorMenuItem1 = null;
        private RadMenuSeparatorItem separatorMenuItem2 = null;
        private RadMenuSeparatorItem separatorMenuItem3 = null;
        private RadMenuSeparatorItem separatorMenuItem4 = null;
        private RadMenuSeparatorItem separatorMenuItem5 = null;
        private RadDesktopAlert desktopAlert = null;
        private RadButtonElement downloadButton = null;
        private RadButtonElement viewReleaseNotesButton = null;
        private Telerik.WinControls.Themes.VisualStudio2012DarkTheme darkTheme = null;
        /// <summary>
        /// Raises Elapsed on a thread-pool thread once a day; its handler recomputes
        /// IsProductUpToDate.
        /// </summary>
        private System.Timers.Timer checkForUpdatesTimer = null;
        /// <summary>
        /// Raises Elapsed every hour; its handler only posts ShowUpdateAvailableAlert to the UI
        /// thread.
        /// </summary>
        private System.Timers.Timer updateAvailableTimer = null;
        /// <summary>
        /// Created on the first menu opening and reused after that; it dismisses a menu left open
        /// for ten seconds.
        /// </summary>
        private System.Timers.Timer closeContextMenuTimer = null;
        /// <summary>
        /// Parsed once from the running assembly's ProductVersion and compared against each
        /// published version in GetIsProductUpToDate.
        /// </summary>
        private VersionInfo activeVersionInfo = null;
        /// <summary>
        /// Guards IsProductUpToDate, which the daily timer writes off the UI thread and
        /// ShowUpdateAvailableAlert reads on it.
        /// </summary>
        private object IsProductUpToDateLock = new object();
        /// <summary>
        /// Starts true, so no alert is shown before the first check has stored a result.
        /// </summary>
        private bool IsProductUpToDate = true;
        /// <summary>
        /// Set by GetIsProductUpToDate from the parsed published version; while it stays empty the
        /// alert falls back to its generic text.
        /// </summary>
        private string ProductAvailableVersion = string.Empty;

        // Product Name
        private string productName = string.Empty;

        // Application Constructor
        public D2TaskbarApplicationContext()
        {
            // Initialize the product name
            productName = this.GetProductFullName();

            // Must be parsed before InitializeComponent, because the first update check runs
            // synchronously from there and compares against it; productName is needed by that same
            // check for the same reason.
            activeVersionInfo = VersionInfo.Parse(Application.ProductVersion);
            ErrorLog.LogFileUsePID = false;

            // Save the Sync Context
            uiThreadContext = new WindowsFormsSynchronizationContext();
            // The context has to exist before this call: StartUpdateAvailableTimer runs its
            // handler at once, and that handler skips posting the alert when uiThreadContext is
            // null.
            InitializeComponent();

            // Hides the tray icon on exit so it does not stay drawn in the notification area after
            // the process ends.
            Application.ApplicationExit += new EventHandler(this.OnApplicationExit);

            // The icon becomes visible only after the menu, the alert and both timers are in
            // place, so the first click reaches a fully built menu.
            trayIcon.Visible = true;
        }

        protected override void ExitThreadCore()
        {
            base.ExitThreadCore();
        }

        // Notify Icon
        private void InitializeComponent()
        {
            trayIcon = new NotifyIcon();

            // Setup theme
            darkTheme = new Telerik.WinControls.Themes.VisualStudio2012DarkTheme();
            ThemeResolutionService.ApplicationThemeName = "VisualStudio2012Dark";


            trayIcon.BalloonTipIcon = ToolTipIcon.Info;
            trayIcon.Text = "DMan Data Management";
            trayIcon.Icon = Properties.Resources.TrayIcon;
            trayIcon.DoubleClick += new EventHandler(this.TrayIcon_DoubleClick);
            trayIcon.MouseClick += new MouseEventHandler(trayIcon_MouseClick);

            SetupContextMenu();
            StartCheckForUpdatesTimer();
            StartUpdateAvailableTimer();
        }

        /// <summary>
        /// Set up the context menu
        /// </summary>
        private void SetupContextMenu()
        {
            // Builds every menu item, the desktop alert and its two buttons, wires their click
            // handlers, and hooks the menu's open and close events to the auto-close timer.
            this.trayIconContextMenu = new RadContextMenu();

            this.closeMenuItem = new Telerik.WinControls.UI.RadMenuItem();
            this.settingsMenuItem = new Telerik.WinControls.UI.RadMenuItem();
            this.aboutMenuItem = new Telerik.WinControls.UI.RadMenuItem();
            this.checkForUpdatesMenuItem = new Telerik.WinControls.UI.RadMenuItem();
            this.releaseNotesMenuItem = new Telerik.WinControls.UI.RadMenuItem();
            this.contactUsMenuItem = new Telerik.WinControls.UI.RadMenuItem();
            this.reportBugMenuItem = new Telerik.WinControls.UI.RadMenuItem();
            this.logsMenuItem = new Telerik.WinControls.UI.RadMenuItem();
            this.readLogMenuItem = new Telerik.WinControls.UI.RadMenuItem();
            this.clearLogMenuItem = new Telerik.WinControls.UI.RadMenuItem();
            this.downloadUpdateMenuItem = new Telerik.WinControls.UI.RadMenuItem();
            this.restartServiceMenuItem = new Telerik.WinControls.UI.RadMenuItem();
            this.separatorMenuItem1 = new Telerik.WinControls.UI.RadMenuSeparatorItem();
            this.separatorMenuItem2 = new Telerik.WinControls.UI.RadMenuSeparatorItem();
            this.separatorMenuItem3 = new Telerik.WinControls.UI.RadMenuSeparatorItem();
            this.separatorMenuItem4 = new Telerik.WinControls.UI.RadMenuSeparatorItem();
            this.separatorMenuItem5 = new Telerik.WinControls.UI.RadMenuSeparatorItem();
            this.desktopAlert = new Telerik.WinControls.UI.RadDesktopAlert();
            this.downloadButton = new Telerik.WinControls.UI.RadButtonElement("Download Update");
            this.viewReleaseNotesButton = new Telerik.WinControls.UI.RadButtonElement("Open Release Notes");

            // Read and Clear form a submenu under Logs, so clicking Logs itself only opens that
            // submenu.
            logsMenuItem.Items.AddRange(new RadItem[] { readLogMenuItem, clearLogMenuItem});
            // The array order is the display order: Settings, then Logs and bug report, then
            // support, release notes and update check, then About, then Exit, with a separator
            // between each group.
            trayIconContextMenu.Items.AddRange(new RadItem[] 
            { 
                settingsMenuItem, separatorMenuItem1
                , logsMenuItem, reportBugMenuItem, separatorMenuItem2
                , contactUsMenuItem, releaseNotesMenuItem, checkForUpdatesMenuItem, separatorMenuItem3
                , aboutMenuItem, separatorMenuItem4
                , closeMenuItem 
            });

            // 
            // restartServiceMenuItem
            // 
            this.restartServiceMenuItem.Name = "restartServiceMenuItem";
            this.restartServiceMenuItem.Size = new System.Drawing.Size(152, 22);
            this.restartServiceMenuItem.Text = "Restart DMan Service";
            this.restartServiceMenuItem.ToolTipText = "Restart the DMan Windows Service";
            this.restartServiceMenuItem.Click += new EventHandler(this.RestartServiceMenuItem_Click);


            // closeMenuItem
            // 
            this.closeMenuItem.Name = "exitToolMenuItem";
            this.closeMenuItem.Size = new System.Drawing.Size(152, 22);
            this.closeMenuItem.Text = "Exit";
            this.closeMenuItem.ToolTipText = "Close The DMan Taskbar Application";
            this.closeMenuItem.Click += new EventHandler(this.exitToolStripMenuItem_Click);

            // 
            // settingsMenuItem
            // 
            this.settingsMenuItem.Name = "settingsToolMenuItem";
            this.settingsMenuItem.Size = new System.Drawing.Size(152, 22);
            this.settingsMenuItem.Text = "Settings ...";
            this.settingsMenuItem.ToolTipText = "Launch The DMan Taskbar Settings Dialog";
            this.settingsMenuItem.Click += new EventHandler(this.settingsToolStripMenuItem_Click);

            // 
            // contactUsMenuItem
            // 
            this.contactUsMenuItem.Name = "contactUsToolMenuItem";
            this.contactUsMenuItem.Size = new System.Drawing.Size(152, 22);
            this.contactUsMenuItem.Text = "Contact Harbor Vale ...";
            this.contactUsMenuItem.ToolTipText = "Contact Harbor Vale ...";
            this.contactUsMenuItem.Click += new EventHandler(this.contactUsMenuItem_Click);

            // 
            // releaseNotesMenuItem
            // 
            this.releaseNotesMenuItem.Name = "releaseNotesToolMenuItem";
            this.releaseNotesMenuItem.Size = new System.Drawing.Size(152, 22);
            this.releaseNotesMenuItem.Text = "Open Release Notes";
            this.releaseNotesMenuItem.ToolTipText = "Open DMan Release Notes";
            this.releaseNotesMenuItem.Click += new EventHandler(this.releaseNotesMenuItem_Click);

            // 
            // checkForUpdatesMenuItem
            // 
            this.checkForUpdatesMenuItem.Name = "checkForUpdatesToolMenuItem";
            this.checkForUpdatesMenuItem.Size = new System.Drawing.Size(152, 22);
            this.checkForUpdatesMenuItem.Text = "Check For Updates";
            this.checkForUpdatesMenuItem.ToolTipText = "Check For DMan Updates";
            this.checkForUpdatesMenuItem.Click += new EventHandler(this.checkForUpdatesMenuItem_Click);

            // 
            // reportBugMenuItem
            // 
            this.reportBugMenuItem.Name = "reportBugMenuItem";
            this.reportBugMenuItem.Size = new System.Drawing.Size(152, 22);
            this.reportBugMenuItem.Text = "Report A Bug";
            this.reportBugMenuItem.ToolTipText = "Report A Bug";
            this.reportBugMenuItem.Click += new EventHandler(this.reportBugMenuItem_Click);

            // 
            // logsMenuItem
            // 
            this.logsMenuItem.Name = "logsMenuItem";
            this.logsMenuItem.Size = new System.Drawing.Size(152, 22);
            this.logsMenuItem.Text = "Logs";
            this.logsMenuItem.ToolTipText = "DMan Logs";
            this.logsMenuItem.Click += new EventHandler(this.logsMenuItem_Click);

            // 
            // readLogMenuItem
            // 
            this.readLogMenuItem.Name = "readLogMenuItem";
            this.readLogMenuItem.Size = new System.Drawing.Size(152, 22);
            this.readLogMenuItem.Text = "Read Today's Log ...";
            this.readLogMenuItem.ToolTipText = "Read Current DMan Log File";
            this.readLogMenuItem.Click += new EventHandler(this.readLogMenuItem_Click);

            // 
            // clearLogMenuItem
            // 
            this.clearLogMenuItem.Name = "clearLogMenuItem";
            this.clearLogMenuItem.Size = new System.Drawing.Size(152, 22);
            this.clearLogMenuItem.Text = "Clear Today's Log ...";
            this.clearLogMenuItem.ToolTipText = "DMan Logs";
            this.clearLogMenuItem.Click += new EventHandler(this.clearLogMenuItem_Click);

            // 
            // aboutMenuItem
            // 
            this.aboutMenuItem.Name = "aboutToolMenuItem";
            this.aboutMenuItem.Size = new System.Drawing.Size(152, 22);
            this.aboutMenuItem.Text = "About";
            this.aboutMenuItem.ToolTipText = "About DMan";
            this.aboutMenuItem.Click += new EventHandler(this.aboutToolStripMenuItem_Click);

            // 
            // downloadUpdateMenuItem
            // 
            this.downloadUpdateMenuItem.Name = "downloadUpdateMenuItem";
            this.downloadUpdateMenuItem.Size = new System.Drawing.Size(152, 22);
            this.downloadUpdateMenuItem.Text = "Download";
            this.downloadUpdateMenuItem.ToolTipText = "Download DMan Update Now!";
            // Shares downloadButton_Click with the alert's Download button, so both open the same
            // installer link.
            this.downloadUpdateMenuItem.Click += new EventHandler(this.downloadButton_Click);

            // Setup DesktopAlert
            this.desktopAlert.CaptionText = "DMan";
            // The alert reuses the tray icon as its image; this ContentText is only the default,
            // because ShowUpdateAvailableAlert overwrites it each time the alert is shown.
            this.desktopAlert.ContentImage = Properties.Resources.TrayIcon.ToBitmap();
            this.desktopAlert.ContentText = "An Updated Version of DMan Is Available";
            this.desktopAlert.FixedSize = new System.Drawing.Size(400, 120);
            this.downloadButton.Click += new EventHandler(this.downloadButton_Click);
            this.viewReleaseNotesButton.Click += new EventHandler(this.viewReleaseNotesButton_Click);
            this.desktopAlert.ButtonItems.Add(this.downloadButton);
            this.desktopAlert.ButtonItems.Add(this.viewReleaseNotesButton);

            // The Download item lives in the alert's options drop-down rather than in the tray
            // menu.
            this.desktopAlert.OptionItems.AddRange(new RadItem[] { this.downloadUpdateMenuItem });

            // Opening the menu arms the ten-second close timer and closing it disarms the timer,
            // so only a menu that is still open gets closed by a tick.
            this.trayIconContextMenu.DropDownOpened += new EventHandler(trayIconContextMenu_DropDownOpened);
            this.trayIconContextMenu.DropDownClosing += new System.ComponentModel.CancelEventHandler(trayIconContextMenu_DropDownClosing);
        }

       
        /// <summary>
        /// Restart D2 Service
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RestartServiceMenuItem_Click(object sender, EventArgs e)
        {
            // A No answer leaves the service untouched; on Yes, the stop and start calls below
            // each wait up to 5000 ms on the UI thread.
            DialogResult confirmed = RadMessageBox.Show("Restart the DMan Windows Service! Are you sure?", "Restart", MessageBoxButtons.YesNo);

            if (confirmed == DialogResult.Yes)
            {
                // A failed stop is reported, but the start is still attempted. StartService
                // returns true straight away if the service is still running, so the restart
                // message is shown only when the stop succeeded.
                bool stopped = StopService("BL DMan", 5000);
                if (!stopped)
                {
                    RadMessageBox.Show("Unable to Stop the BL DMan Service", "Error", MessageBoxButtons.OK);
                }
                if (!StartService("BL DMan", 5000))
                {
                    RadMessageBox.Show("Unable to Start the BL DMan Service", "Error", MessageBoxButtons.OK);
                }
                else if (stopped)
                {
                    RadMessageBox.Show("The DMan Service has been restarted", "DMan", MessageBoxButtons.OK);
                }
            }
        }

        private void viewReleaseNotesButton_Click(object sender, EventArgs e)
        {
            // The alert button and the menu item both go through OpenReleaseNotes, so they report
            // a missing or failing link in the same way.
            this.OpenReleaseNotes();
        }

        private void downloadButton_Click(object sender, EventArgs e)
        {
            // Asks CheckForUpdates for this product's installer address and passes it to
            // Process.Start, which opens it with the shell's default handler.
            System.Diagnostics.Process.Start(CheckForUpdates.GetInstallerURL(this.productName));
        }

        #region Context Menu
        private void trayIconContextMenu_DropDownOpened(object sender, EventArgs e)
        {
            // Arms the auto-close countdown again each time the menu opens; see
            // StartCloseContextMenuTimer.
            this.StartCloseContextMenuTimer();
        }

        private void trayIconContextMenu_DropDownClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stopping here keeps a pending tick from acting on a menu that is already closed;
            // since the timer repeats, it would otherwise keep firing every ten seconds.
            this.StopCloseContextMenuTimer();
        }

        private void readLogMenuItem_Click(object sender, EventArgs e)
        {
            ErrorLog.ShowCurrentLog();
        }

        private void clearLogMenuItem_Click(object sender, EventArgs e)
        {
            // Any failure here is swallowed, including a service that cannot be reached, so
            // clearing the log gives no feedback; the client is then aborted.
            D2RemoteService.D2RemoteControlClient remoteControlClient = null;
            try
            {
                // Each click builds a fresh client, opens it, makes a single ClearCurrentLog call
                // and closes it.
                remoteControlClient = new D2RemoteService.D2RemoteControlClient();
                if (remoteControlClient != null)
                {
                    remoteControlClient.Open();
                    remoteControlClient.ClearCurrentLog();
                    remoteControlClient.Close();
                }
            }
            catch
            {
                // Abort is used instead of Close after a failure, because closing a faulted WCF
                // client throws again; the null-conditional covers a failure inside the
                // constructor.
                remoteControlClient?.Abort();
            }
        }
        #endregion Context Menu

        /// <summary>
        /// Triggers when tray icon mouse is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void trayIcon_MouseClick(object sender, MouseEventArgs e)
        {
            // Opens the menu at the current cursor position for any mouse button; DropDownOpened
            // then starts the close timer.
            this.trayIconContextMenu.Show(System.Windows.Forms.Control.MousePosition);
        }

        /// <summary>
        /// This handles the event that the Taskbar is exiting
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnApplicationExit(object sender, EventArgs e)
        {
            trayIcon.Visible = false;
        }

        /// <summary>
        /// Triggered when the tray icon is double clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TrayIcon_DoubleClick(object sender, EventArgs e)
        {
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Application.Exit raises ApplicationExit, which runs OnApplicationExit and hides the
            // tray icon before the message loop ends.
            DialogResult confirmed = RadMessageBox.Show("This will shutdown the DMan Taskbar! Are you sure?", "Shutdown", MessageBoxButtons.YesNo);

            if (confirmed == DialogResult.Yes)
            {
                Application.Exit();
            }
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            FormAbout f = new FormAbout();
            if (f != null)
            {
                f.StartPosition = FormStartPosition.CenterScreen;
                // ShowDialog blocks until the About form closes, and a modal form is not disposed
                // on close, so Dispose is called explicitly.
                f.ShowDialog();
                f.Dispose();
            }
        }

        private void settingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The Settings form is shown modally with its own start position and disposed once it
            // closes.
            FormSettings f = new FormSettings();
            if (f != null)
            {
                f.ShowDialog();
                f.Dispose();
            }
        }

        private void contactUsMenuItem_Click(object sender, EventArgs e)
        {
            Utilities.StartProcessContactUs();
        }

        private void OpenReleaseNotes()
        {
            // success turns true only when a non-empty URL came back and Process.Start did not
            // throw; every other outcome, including an exception from the lookup, ends in the
            // unavailable message.
            bool success = false;
            try
            {
                string urlString = CheckForUpdates.GetReleaseNotesURL(this.productName);
                if (!string.IsNullOrEmpty(urlString))
                {
                    System.Diagnostics.Process.Start(urlString);
                    success = true;
                }
            }
            catch { }

            if (!success) RadMessageBox.Show("Release notes are unavailable.");
        }

        private void releaseNotesMenuItem_Click(object sender, EventArgs e)
        {
            this.OpenReleaseNotes();
        }

        private void reportBugMenuItem_Click(object sender, EventArgs e)
        {
            // Opens the fixed support address with the shell's default handler.
            System.Diagnostics.Process.Start("http://support.harborvale.example");
        }

        private void logsMenuItem_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Get the full name of the product.
        /// </summary>
        /// <returns></returns>
        private string GetProductFullName()
        {
             // Reads the AssemblyProductFullName attribute on this assembly. First throws
             // InvalidOperationException when the attribute is absent, so the assembly must carry
             // it. The name feeds the update queries, the installer and release-note lookups, and
             // the up-to-date message.
             var attributes = Assembly.GetExecutingAssembly()
            .GetCustomAttributes(typeof(AssemblyProductFullName), false).Cast<AssemblyProductFullName>();
             
             string result = string.Empty;
             AssemblyProductFullName fullName = attributes.First<AssemblyProductFullName>();
             if (fullName != null)
             {
                result = fullName.ProductFullName;
             }

             return result;
        }

        private void checkForUpdatesMenuItem_Click(object sender, EventArgs e)
        {
 	        // Runs a fresh check on the UI thread instead of reading the cached flag, so the
 	        // answer is current but the click waits on the service calls; IsProductUpToDate itself
 	        // is not changed here.
 	        if (this.GetIsProductUpToDate() == true)
            {
                RadMessageBox.Show(string.Format("{0} is up to date.", this.productName));
            }
            else
            {
                // Shown centered and disposed once it closes, like the About form.
                FormUpdate f = new FormUpdate(this.productName);
                if (f != null)
                {
                    f.StartPosition = FormStartPosition.CenterScreen;
                    f.ShowDialog();
                    f.Dispose();
                }
            }
        }

        #region Check For Updates Timer
        /// <summary>
        /// Start the check for updates timer.
        /// </summary>
        private void StartCheckForUpdatesTimer()
        {
            // Creates the daily timer lazily. The handler is attached and then called directly
            // once: that call runs the first check on the calling thread, and its closing Start is
            // what starts the timer, so the next check comes a day later.
            if (checkForUpdatesTimer == null)
            {
                checkForUpdatesTimer = new System.Timers.Timer();
            }
            
            if (checkForUpdatesTimer != null)
            {
                checkForUpdatesTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.checkForUpdatesTimer_Elapsed);
                // One day is 86,400,000 ms, well within the Int32.MaxValue limit on Interval.
                checkForUpdatesTimer.Interval = TimeSpan.FromDays(1).TotalMilliseconds;
                checkForUpdatesTimer_Elapsed(null, null);
            }
        }

        private bool GetIsProductUpToDate()
        {
            // Three stages decide the answer: CheckForUpdates.IsUpToDate first; if that says no,
            // the published version string is fetched, and an empty, blank or identical string
            // counts as up to date; otherwise both versions are parsed and compared.
            bool isUpToDate = CheckForUpdates.IsUpToDate(this.productName, Application.ProductVersion);
            string strVersion = string.Empty;
            if (isUpToDate == false)
            {
                strVersion = CheckForUpdates.GetCurrentVersion(this.productName);
                if (string.IsNullOrEmpty(strVersion) || string.IsNullOrWhiteSpace(strVersion) || strVersion == Application.ProductVersion)
                {
                    isUpToDate = true;
                }
            }

            if (isUpToDate == false)
            {
                if (activeVersionInfo != null)
                {
                    // ProductAvailableVersion is set from the parsed value before the comparison,
                    // so it holds the published version even when the running build turns out
                    // equal or newer; if activeVersionInfo or the parse result is null, the
                    // earlier false stands.
                    VersionInfo versionAvailable = VersionInfo.Parse(strVersion);
                    if (versionAvailable != null)
                    {
                        this.ProductAvailableVersion = versionAvailable.ToString();
                        // A CompareTo result of zero or above means the running version is not
                        // behind the published one, so it still counts as up to date.
                        isUpToDate = (activeVersionInfo.CompareTo(versionAvailable) >= 0);
                    }
                }
            }
            return isUpToDate;
        }

        private void checkForUpdatesTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopping first keeps a slow check from overlapping the next tick, and restarting at
            // the end measures the next day from when this check finished.
            checkForUpdatesTimer.Stop();

            // The slow service call runs outside the lock, so the UI thread reading the flag
            // never waits on it.
            bool isUpToDate = this.GetIsProductUpToDate();
            lock (IsProductUpToDateLock)
            {
                this.IsProductUpToDate = isUpToDate;
            }
            
            checkForUpdatesTimer.Start();
        }

        /// <summary>
        /// Stop the check for updates timer.
        /// </summary>
        private void StopCheckForUpdatesTimer()
        {
            checkForUpdatesTimer.Stop();
        }
        #endregion Check For Updates Timer

        #region Close Context Menu Timer
        /// <summary>
        /// Start the close context menu timer.
        /// </summary>
        private void StartCloseContextMenuTimer()
        {
            // Reused across menu openings; the Elapsed handler is added once, when the timer is
            // created.
            if (closeContextMenuTimer == null)
            {
                closeContextMenuTimer = new System.Timers.Timer();
                closeContextMenuTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.closeContextMenuTimer_Elapsed);
            }

            if (closeContextMenuTimer != null)
            {
                // Setting the interval and starting again on each opening gives every menu a fresh
                // ten-second countdown.
                closeContextMenuTimer.Interval = TimeSpan.FromSeconds(10).TotalMilliseconds;
                closeContextMenuTimer.Start();
            }
        }

        private void closeContextMenuTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread, so closing the popup is posted to the UI thread
            // instead of being done here.
            if (uiThreadContext != null)
            {
                uiThreadContext.Post(this.CloseContextMenu, null);
            }
        }
        
        private void CloseContextMenu(object state)
        {
            this.trayIconContextMenu.DropDown.ClosePopup(Telerik.WinControls.UI.RadPopupCloseReason.ParentClosed);
        }

        /// <summary>
        /// Stop the close context menu timer.
        /// </summary>
        private void StopCloseContextMenuTimer()
        {
            // Guarded because the timer is created only when the menu first opens.
            if (closeContextMenuTimer != null)
            {
                closeContextMenuTimer.Stop();
            }
        }
        #endregion Close Context Menu Timer

        #region Update Available Timer
        /// <summary>
        /// Start the update available timer.
        /// </summary>
        private void StartUpdateAvailableTimer()
        {
            if (updateAvailableTimer == null)
            {
                updateAvailableTimer = new System.Timers.Timer();
            }
            
            if (updateAvailableTimer != null)
            {
                // Same pattern as the daily timer: the direct call posts the first alert check,
                // and its closing Start begins the hourly cycle.
                updateAvailableTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.updateAvailableTimer_Elapsed);
                // Because of this hourly interval, a dismissed alert appears again each hour for
                // as long as the flag stays false.
                updateAvailableTimer.Interval = TimeSpan.FromHours(1).TotalMilliseconds;
                updateAvailableTimer_Elapsed(null, null);
            }
        }

        private void updateAvailableTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The flag read and the alert display happen on the UI thread in
            // ShowUpdateAvailableAlert, because RadDesktopAlert is a UI element; this handler only
            // posts.
            updateAvailableTimer.Stop();

            if (uiThreadContext != null)
            {
                uiThreadContext.Post(this.ShowUpdateAvailableAlert, null);
            }

            updateAvailableTimer.Start();
        }

        /// <summary>
        /// Stop the update available timer.
        /// </summary>
        private void StopUpdateAvailableTimer()
        {
            updateAvailableTimer.Stop();
        }

        private void ShowUpdateAvailableAlert(object state)
        {
            // The flag is copied under the lock and then used outside it, so the alert code never
            // holds the lock while it runs.
            bool isUpToDate = true;

            lock (IsProductUpToDateLock)
            {
                isUpToDate = this.IsProductUpToDate;
            }

            if (isUpToDate == false)
            {
                // Example: a stored ProductAvailableVersion of 3.1.0 produces text naming version
                // '3.1.0'; an empty one gives the generic sentence.
                if (!string.IsNullOrEmpty(this.ProductAvailableVersion))
                {
                    this.desktopAlert.ContentText = @"Version '" + this.ProductAvailableVersion + "' of DMan Is Available";
                }
                else
                {
                    this.desktopAlert.ContentText = "An Updated Version of DMan Is Available";
                }
                // Shown on every hourly tick while the product is out of date.
                this.desktopAlert.Show();
            }
        }
        #endregion Update Available Timer

        private void trayIcon_BalloonTipShown(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Returns true at once when the service is already running, or when it reaches Running
        /// within timeoutMilliseconds (5000 gives a five-second wait). A missing service, a refused
        /// start or the timeout thrown by WaitForStatus lands in the catch, is logged and yields
        /// false. The controller is disposed on every path.
        /// </summary>
        public static bool StartService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                if (service.Status != ServiceControllerStatus.Running)
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
                return true;
            }
            catch (Exception e)
            {
                ErrorLog.Log("DManTaskbar::StartService", e);
            }
            finally
            {
                service.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Mirrors StartService: a service that is already Stopped returns true at once; otherwise
        /// Stop is requested and the call waits for Stopped, and any exception or timeout is logged
        /// and returns false.
        /// </summary>
        public static bool StopService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                return true;
            }
            catch (Exception e)
            {
                ErrorLog.Log("DManTaskbar::StopService", e);
            }
            finally
            {
                service.Dispose();
            }
            return false;
        }
    }
}
