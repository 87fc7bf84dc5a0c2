/*
 * Removes old rows from the audit and error log tables once a day and records how many went. The
 * scheduler reads NextRunTime to decide when to call RunEvent. RunEvent reads the retention
 * preference and deletes from both tables over one connection. It then writes a status line, or
 * the caught exception.
 */
using BLSoft;
using Flow.Common;
using System;

namespace D2_Service
{
    /// <summary>
    /// Clean audit/error log entries. Should run in AM
    /// </summary>
    class AuditCleanAgent : D2ScheduledEvent
    {
        internal AuditCleanAgent(D2Subscription SubscriptionIn)
            : base(SubscriptionIn, "Audit Log Cleaner")
        {
        }

        internal override DateTime NextRunTime
        {
            get
            {
                // The first run happens at once. Later runs come from GetTimeOfDayPreference,
                // using the last run and the AuditLogAgeTimeOfDay preference, with 02:00:00 as the
                // default.
                if (this.LastRunTime == null) { return DateTime.Now; } else { return GetTimeOfDayPreference(this.LastRunTime.Value, "AuditLogAgeTimeOfDay", "02:00:00"); }
            }
        }

        internal override void RunEvent()
        {
            IsRunning = true;

            try
            {
                // The default is 3 months. A non-numeric preference makes Convert throw, and that
                // lands in the catch below, so nothing is deleted.
                int MonthsToPreserve = Convert.ToInt32(this.EventSubscription.GetPreference("AuditLogMonthsPreserve", "3"));
                using (var DBConnection = QuickDataHelper.GetDBConnection(this.EventSubscription.GetSubscriptionConnection.ConnectionString))
                {
                    DBConnection.Open();
                    // The test is <=, so with 3 a row stamped exactly three months before now is
                    // also removed. Both row counts feed the status message below.
                    int audit = QuickDataHelper.SetDataRecord(DBConnection, string.Format("DELETE FROM sr_audit WHERE aud_date <= DATE_SUB(NOW(), INTERVAL {0} MONTH)", MonthsToPreserve));
                    int err_audit = QuickDataHelper.SetDataRecord(DBConnection, string.Format("DELETE FROM sr_errors WHERE err_date <= DATE_SUB(NOW(), INTERVAL {0} MONTH)", MonthsToPreserve));

                    this.UpdateEventStatus(DBConnection, string.Format("{0} audit, {1} error log items have been cleaned", audit, err_audit), D2ScheduledEvent.SupportedStatus.G);
                }
            }
            catch (Exception exc)
            {
                this.UpdateEventErrorStatus(exc);
            }
            IsRunning = false;
        }
    }
}
