// Stand-in for BLSoft.ErrorLog, the maker's log library: one text file a day in
// Utilities.BaseCommonAppPath()/Logs, shared by the service and the taskbar.
using System;
using System.Diagnostics;
using System.IO;

namespace BLSoft
{
    public enum ErrorLogType
    {
        Standard, All, D2ServiceError, D2ServiceRuntime, D2ServiceSessionLog, DEBUG, DIAGNOSTIC, ERROR, Error,
        FATAL, IMPORTANT, Info, LOG_INFORMATION, Trace, Verbose, WARN, Warning
    }

    public static class ErrorLog
    {
        private static readonly object fileLock = new object();
        private static ErrorLogType filter = ErrorLogType.Standard;

        public static bool LogFileUsePID { get; set; } = true;

        public static string LogFolder => Path.Combine(Utilities.BaseCommonAppPath(), "Logs");

        public static string CurrentLogFile
        {
            get
            {
                string name = "DMan_" + DateTime.Now.ToString("yyyyMMdd") + (LogFileUsePID ? "_" + Process.GetCurrentProcess().Id : "") + ".log";
                return Path.Combine(LogFolder, name);
            }
        }

        /// <summary>Detail kinds are written only when the filter is All.</summary>
        public static void SetLogFilter(ErrorLogType type)
        {
            filter = type;
        }

        public static void Log(string message)
        {
            Write(ErrorLogType.Standard, string.Empty, message);
        }

        public static void Log(string source, Exception ex)
        {
            Write(ErrorLogType.ERROR, source, ex?.ToString());
        }

        public static void Log(ErrorLogType type, string message)
        {
            Write(type, string.Empty, message);
        }

        public static void Log(ErrorLogType type, string source, string message)
        {
            Write(type, source, message);
        }

        private static void Write(ErrorLogType type, string source, string message)
        {
            switch (type)
            {
                case ErrorLogType.DEBUG: case ErrorLogType.DIAGNOSTIC: case ErrorLogType.Info:
                case ErrorLogType.LOG_INFORMATION: case ErrorLogType.Trace: case ErrorLogType.Verbose:
                    if (filter != ErrorLogType.All) return;
                    break;
            }
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, type, string.IsNullOrEmpty(source) ? "" : source + ": ", message);
            try
            {
                lock (fileLock)
                {
                    Directory.CreateDirectory(LogFolder);
                    File.AppendAllText(CurrentLogFile, line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                Console.Error.WriteLine(line);
            }
        }

        /// <summary>Deletes the log files last written before the cutoff.</summary>
        public static void FlushOldLogs(DateTime cutoff)
        {
            if (!Directory.Exists(LogFolder)) return;
            foreach (string file in Directory.GetFiles(LogFolder, "*.log"))
            {
                if (File.GetLastWriteTime(file) < cutoff)
                {
                    File.Delete(file);
                }
            }
        }

        public static void ClearCurrentLog()
        {
            lock (fileLock)
            {
                if (File.Exists(CurrentLogFile)) File.WriteAllText(CurrentLogFile, string.Empty);
            }
        }

        /// <summary>Hands today's log file to the desktop's opener (xdg-open).</summary>
        public static void ShowCurrentLog()
        {
            Process.Start("xdg-open", "\"" + CurrentLogFile + "\"");
        }
    }
}
