// Stand-in for the Telerik UI for WinForms members the DMan taskbar calls, built on plain WinForms:
// the context menu is a ContextMenuStrip, the desktop alert a small borderless form.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Telerik.WinControls
{
    public static class ThemeResolutionService
    {
        /// <summary>
        /// This stub only stores the name. Setting ApplicationThemeName in Telerik applies that
        /// theme to the application's controls.
        /// </summary>
        public static string ApplicationThemeName { get; set; }
    }

    /// <summary>
    /// The stub shows the plain WinForms MessageBox, not Telerik's own themed message box form, so
    /// a theme name set in ThemeResolutionService does not change how it looks.
    /// </summary>
    public static class RadMessageBox
    {
        public static DialogResult Show(string text)
        {
            return MessageBox.Show(text);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons)
        {
            return MessageBox.Show(text, caption, buttons);
        }
    }

    public abstract class RadItem
    {
        public event EventHandler Click;

        public string Name { get; set; }
        public string Text { get; set; }
        public string ToolTipText { get; set; }
        public Size Size { get; set; }

        /// <summary>The WinForms item that shows this one.</summary>
        internal abstract ToolStripItem CreateToolStripItem();

        public void PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public class RadItemCollection : List<RadItem>
    {
    }
}

namespace Telerik.WinControls.Themes
{
    public class VisualStudio2012DarkTheme
    {
    }
}

namespace Telerik.WinControls.UI
{
    public enum RadPopupCloseReason
    {
        ParentClosed
    }

    public class RadMenuItem : RadItem
    {
        public RadItemCollection Items { get; } = new RadItemCollection();

        internal override ToolStripItem CreateToolStripItem()
        {
            var item = new ToolStripMenuItem(Text) { Name = Name, ToolTipText = ToolTipText };
            item.Click += (sender, e) => PerformClick();
            foreach (RadItem child in Items)
            {
                item.DropDownItems.Add(child.CreateToolStripItem());
            }
            return item;
        }
    }

    public class RadMenuSeparatorItem : RadItem
    {
        internal override ToolStripItem CreateToolStripItem()
        {
            return new ToolStripSeparator();
        }
    }

    public class RadButtonElement : RadItem
    {
        public RadButtonElement(string text)
        {
            Text = text;
        }

        internal override ToolStripItem CreateToolStripItem()
        {
            var button = new ToolStripButton(Text);
            button.Click += (sender, e) => PerformClick();
            return button;
        }
    }

    public class RadPopup
    {
        internal ContextMenuStrip Strip { get; set; }

        /// <summary>
        /// The reason argument is ignored. The strip is always closed with CloseCalled, and nothing
        /// happens before Show has created a strip.
        /// </summary>
        public void ClosePopup(RadPopupCloseReason reason)
        {
            Strip?.Close(ToolStripDropDownCloseReason.CloseCalled);
        }
    }

    public class RadContextMenu
    {
        public event EventHandler DropDownOpened;
        public event CancelEventHandler DropDownClosing;

        public RadItemCollection Items { get; } = new RadItemCollection();
        public RadPopup DropDown { get; } = new RadPopup();

        /// <summary>Builds the menu from Items and opens it at the given screen point.</summary>
        public void Show(Point location)
        {
            var strip = new ContextMenuStrip();
            foreach (RadItem item in Items)
            {
                strip.Items.Add(item.CreateToolStripItem());
            }
            strip.Opened += (sender, e) => DropDownOpened?.Invoke(this, e);
            strip.Closing += (sender, e) => DropDownClosing?.Invoke(this, e);
            DropDown.Strip = strip;
            strip.Show(location);
        }
    }

    /// <summary>A small window at the bottom right of the screen with a caption, text, image and buttons.</summary>
    public class RadDesktopAlert
    {
        public string CaptionText { get; set; }
        public string ContentText { get; set; }
        public Image ContentImage { get; set; }
        public Size FixedSize { get; set; } = new Size(330, 100);
        public RadItemCollection ButtonItems { get; } = new RadItemCollection();
        public RadItemCollection OptionItems { get; } = new RadItemCollection();
        public Form Popup { get; private set; }

        /// <summary>
        /// Telerik's desktop alert closes itself after a delay by default. This form stays until it
        /// is closed, or until the next Show call closes it.
        /// </summary>
        public void Show()
        {
            Popup?.Close();
            var form = new Form { Text = CaptionText, Size = FixedSize, FormBorderStyle = FormBorderStyle.FixedToolWindow, ShowInTaskbar = false, TopMost = true, StartPosition = FormStartPosition.Manual };
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            form.Location = new Point(screen.Right - form.Width, screen.Bottom - form.Height);
            var strip = new ToolStrip { Dock = DockStyle.Bottom };
            foreach (RadItem item in ButtonItems)
            {
                strip.Items.Add(item.CreateToolStripItem());
            }
            var options = new ToolStripDropDownButton("Options");
            foreach (RadItem item in OptionItems)
            {
                options.DropDownItems.Add(item.CreateToolStripItem());
            }
            strip.Items.Add(options);
            form.Controls.Add(new Label { Text = ContentText, Dock = DockStyle.Fill, Image = ContentImage, ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleCenter });
            form.Controls.Add(strip);
            Popup = form;
            form.Show();
        }
    }
}
