namespace D2_Taskbar.Properties
{
    using System.Drawing;
    using System.Reflection;

    internal static class Resources
    {
        /// <summary>
        /// The tray icon, a blank placeholder embedded from TrayIcon.ico.
        /// </summary>
        internal static Icon TrayIcon
        {
            get
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("D2_Taskbar.Properties.TrayIcon.ico"))
                {
                    return new Icon(stream);
                }
            }
        }
    }
}
