/*
 * Shows a small dialog naming the version that CheckForUpdates reports for a product, with buttons
 * that open the installer address or the release notes address. The version is requested once,
 * when the form is built. Each URL is requested again on every click, and a null or empty reply
 * shows a message box instead of opening anything.
 */
namespace D2_Taskbar
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    using MineRia;

    /// <summary>
    /// Check For Updates, when a newer version exists: the available version, with Download and Release Notes.
    /// </summary>
    class FormUpdate : Form
    {
        private readonly string productName;

        public FormUpdate(string productName)
        {
            this.productName = productName;
            Text = productName + " Update";
            Size = new Size(380, 160);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            var label = new Label { Name = "versionLabel", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                                    Text = string.Format("Version {0} of {1} is available.", CheckForUpdates.GetCurrentVersion(productName), productName) };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
            var download = new Button { Name = "downloadButton", Text = "Download", AutoSize = true };
            var releaseNotes = new Button { Name = "releaseNotesButton", Text = "Release Notes", AutoSize = true };
            var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true };
            // The URLs are not cached, so each click makes a fresh request.
            download.Click += (sender, e) => Open(CheckForUpdates.GetInstallerURL(productName));
            releaseNotes.Click += (sender, e) => Open(CheckForUpdates.GetReleaseNotesURL(productName));
            buttons.Controls.AddRange(new Control[] { download, releaseNotes, close });
            Controls.Add(label);
            Controls.Add(buttons);
            // CancelButton lets the Esc key close the dialog with DialogResult.Cancel, the same as
            // the Close button.
            CancelButton = close;
        }

        private static void Open(string url)
        {
            // A null or empty URL is treated as no answer from the service; no process is started
            // with an empty target.
            if (string.IsNullOrEmpty(url))
            {
                MessageBox.Show("The update service did not answer.");
                return;
            }
            System.Diagnostics.Process.Start(url);
        }
    }
}
