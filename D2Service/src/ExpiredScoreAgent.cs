/*
 * Scheduled agent that, each hour, deletes score rows whose expires time passed more than
 * ScoreRemovalTime hours ago (default 4). It adds a system audit entry when any rows were removed
 * and writes the count to the event status.
 */
using BLSoft;
using Flow.Common;
using MySql.Data.MySqlClient;
using System;
using System.Data.Common;

namespace D2_Service
{
    //
    //  Manages removal of expired scores
    //
	internal class ExpiredScoreAgent : D2ScheduledEvent
	{
		internal ExpiredScoreAgent(D2Subscription SubscriptionIn) : base(SubscriptionIn, "Expired Score Manager")
		{

		}

		internal override DateTime NextRunTime
		{
			get
			{
				if (this.LastRunTime == null)
				{
					return System.DateTime.Now;
				}
				// The first run happens at once; later runs follow one hour after the previous
				// run.
				return this.LastRunTime.Value.AddHours(1.0);
			}
		}

        //
        //  Delete from score where DATE_ADD(expires) is less than NOW()
        //
		internal override void RunEvent()
		{
			this.IsRunning = true;
			try
			{
                using (MySqlConnection serviceDatabaseConnection = QuickDataHelper.GetDBConnection(EventSubscription.GetSubscriptionConnection.ConnectionString))
				{
					serviceDatabaseConnection.Open();
                    int scoreRemovalHours = Convert.ToInt32(this.EventSubscription.GetPreference("ScoreRemovalTime", "4"));
                    // The trailing SELECT ROW_COUNT() reports how many rows the DELETE just
                    // removed. With 4 hours, a score expiring at 18:00 is removed by the first run
                    // after 22:00.
                    string sql = $"DELETE FROM score WHERE NOW() > DATE_ADD(expires, INTERVAL {scoreRemovalHours} HOUR); SELECT ROW_COUNT() AS ScoreRecordsDeleted; ";
					int deletedScoreCount = Convert.ToInt32(QuickDataHelper.GetSingleObjectFromTable(serviceDatabaseConnection, sql, "ScoreRecordsDeleted"));
					// Zero deletions write no audit entry, so the audit log records only runs that
					// actually removed scores.
					if (deletedScoreCount > 0)
					{
						AuditHelper.AddEntry(serviceDatabaseConnection, AuditHelper.AuditClass.SYSTEM, AuditHelper.AuditType.DELETED, $"[CLEAN] {deletedScoreCount} expired score items", 0U);
					}
					this.UpdateEventStatus(serviceDatabaseConnection, $"{deletedScoreCount} expired scores were removed", D2ScheduledEvent.SupportedStatus.G);
				}
			}
			catch (Exception ex)
			{
				this.UpdateEventErrorStatus(ex);
			}
			this.IsRunning = false;
		}
	}
}
