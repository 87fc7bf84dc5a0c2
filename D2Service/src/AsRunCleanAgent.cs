/*
 * Deletes as-run log rows older than a configurable number of months from the asrun and
 * promo_asrun tables of a subscription's database. NextRunTime asks for an immediate first run and
 * afterwards hands the AsRunLogAgeTimeOfDay preference to GetTimeOfDayPreference. RunEvent reads
 * AsRunLogMonthsPreserve, runs both deletes on one connection and records a status line with the
 * two counts.
 */
using System;
using BLSoft;
using MySql.Data.MySqlClient;

namespace D2_Service
{
    class AsRunCleanAgent : D2ScheduledEvent
    {
        internal AsRunCleanAgent(D2Subscription SubscriptionIn)
            : base(SubscriptionIn, "AsRun Cleaner") { }

        /// <summary>
        /// At what time should the event run? Depends on previous runtime...
        /// </summary>
        internal override DateTime NextRunTime
        {
            get
            {
                if (!LastRunTime.HasValue) return DateTime.Now;
                else return GetTimeOfDayPreference(LastRunTime.Value, "AsRunLogAgeTimeOfDay", "02:30:00");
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
                // A preference that is not a whole number makes Convert throw, and the catch below
                // turns that into an error status before anything is deleted.
                Int32 monthsToPreserve = Convert.ToInt32(EventSubscription.GetPreference("AsRunLogMonthsPreserve", "6"));
                using (MySqlConnection DBConn = QuickDataHelper.GetDBConnection(EventSubscription.GetSubscriptionConnection.ConnectionString))
                {
                    DBConn.Open();
                    // The cutoff is inclusive (<=). The two deletes are separate statements with
                    // no transaction, so if the second fails the asrun rows stay deleted while an
                    // error status is recorded.
                    Int32 AsRunRecordsDeleted = QuickDataHelper.SetDataRecord(DBConn, String.Format("DELETE FROM asrun WHERE start <= DATE_SUB(NOW(), INTERVAL {0} MONTH)", monthsToPreserve));
                    Int32 PromoAsRunRecordsDeleted = QuickDataHelper.SetDataRecord(DBConn, String.Format("DELETE FROM promo_asrun WHERE startTime <= DATE_SUB(NOW(), INTERVAL {0} MONTH)", monthsToPreserve));
                    UpdateEventStatus(DBConn, String.Format("{0} asrun, {1} promo asrun log items older than {2} months have been cleaned", AsRunRecordsDeleted, PromoAsRunRecordsDeleted, monthsToPreserve), D2ScheduledEvent.SupportedStatus.G);
                }
            }
            catch (Exception ex)
            {
                UpdateEventErrorStatus(ex);
            }
            IsRunning = false;
        }
    }
}
