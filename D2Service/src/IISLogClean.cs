/*
 * Deletes IIS *.log files whose creation time is older than a configurable number of months,
 * scanning each site folder under the fixed IIS log root. NextRunTime asks for an immediate first
 * run and afterwards uses the IISLogAgeTimeOfDay preference. RunEvent counts the files it deletes
 * and records that count in a status line that does not take a database connection.
 */
using System;
using System.IO;
using BLSoft;

namespace D2_Service
{
    class IISLogClean : D2ScheduledEvent
    {
        internal IISLogClean(D2Subscription SubscriptionIn)
            : base(SubscriptionIn, "IIS Log Cleaner") { }

        /// <summary>
        /// At what time should the event run? Depends on previous runtime...
        /// </summary>
        internal override DateTime NextRunTime
        {
            get
            {
                if (!LastRunTime.HasValue) return DateTime.Now;
                else return GetTimeOfDayPreference(LastRunTime.Value, "IISLogAgeTimeOfDay", "03:00:00");
            }
        }

        /// <summary>
        /// The real workload of the agent is done here...
        /// </summary>
        internal override void RunEvent()
        {
            IsRunning = true;
            try
            {
                // Defaults to one month. A non-numeric preference throws here and is reported
                // through the outer catch.
                var logMonth = Convert.ToInt32(EventSubscription.GetPreference("IISLogMonthsPreserve", "1"));
                // Local time minus whole calendar months, so with the default a file created more
                // than one month before this run is removed.
                var cutoffDate = DateTime.Now.AddMonths(-logMonth);
                var deletedCount = 0;

                var rootDir = "c:\\inetpub\\logs\\logfiles\\";
                if (Directory.Exists(rootDir))
                {
                    // Only the direct subfolders of the root are visited, and EnumerateFiles
                    // without a search option looks at each subfolder's top level only; log files
                    // placed directly in the root are not touched.
                    foreach (var subDir in Directory.GetDirectories(rootDir))
                    {
                        var files = Directory.EnumerateFiles(subDir, "*.log");
                        if (files != null)
                        {
                            foreach (var file in files)
                            {
                                // Per-file try, so a locked or protected file is logged and
                                // skipped without stopping the rest of the scan; such a file is
                                // not counted.
                                try
                                {
                                    var log = new FileInfo(file);
                                    // Age is judged by CreationTime, not by when the file was last
                                    // written.
                                    if (log != null && log.CreationTime < cutoffDate) { File.Delete(file); deletedCount++; }
                                }
                                catch (Exception ex)
                                {
                                    ErrorLog.Log("IISLogClean", ex);
                                }
                            }
                        }
                    }
                }

                // Also reached when the root folder does not exist, reporting 0 files cleaned.
                UpdateEventStatus(String.Format("{0} IIS log(s) older than {1} Month(s) have been cleaned", deletedCount, logMonth), D2ScheduledEvent.SupportedStatus.G);
            }
            catch (Exception ex)
            {
                UpdateEventErrorStatus(ex);
            }
            IsRunning = false;
        }
    }
}
