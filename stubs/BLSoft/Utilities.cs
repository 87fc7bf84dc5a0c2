// Stand-in for BLSoft.Utilities: the common data folder and the contact link.
using System;
using System.Diagnostics;
using System.IO;

namespace BLSoft
{
    public static class Utilities
    {
        /// <summary>The DMAN_DATA environment variable, else the machine's common application data folder.</summary>
        public static string BaseCommonAppPath()
        {
            string path = Environment.GetEnvironmentVariable("DMAN_DATA");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DMan");
            }
            Directory.CreateDirectory(path);
            return path;
        }

        public static void StartProcessContactUs()
        {
            Process.Start(new ProcessStartInfo("http://www.harborvale.example/contact") { UseShellExecute = true });
        }
    }
}
