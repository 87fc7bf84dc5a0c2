using System.Reflection;

namespace D2_Service
{
    public static class DHelper
    {
        public static string DManVersion
        {
            get
            {
                return System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
        }
        public static bool IsDebug
        {
            get
            {
    #if DEBUG
                return true;
    #else
                return false;
    #endif
            }
        }
    }
}
