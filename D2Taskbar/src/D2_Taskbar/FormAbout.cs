/*
 * Shows a fixed-size dialog with the application's product name and version, both read from
 * Application. It has a single OK button that closes it with DialogResult.OK.
 */
namespace D2_Taskbar
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// About: the product name and version.
    /// </summary>
    class FormAbout : Form
    {
        public FormAbout()
        {
            Text = "About " + Application.ProductName;
            Size = new Size(360, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            var label = new Label { Name = "aboutLabel", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = string.Format("{0}\r\nVersion {1}", Application.ProductName, Application.ProductVersion) };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Controls.Add(label);
            Controls.Add(ok);
            // AcceptButton lets the Enter key close the dialog the same way the OK button does.
            AcceptButton = ok;
        }
    }
}
