// Stand-in for BLSoft.Utilities: the common data folder and the contact link, handed to the
// desktop's opener (xdg-open).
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
            Process.Start("xdg-open", "http://www.harborvale.example/contact");
        }
    }
}
