/*
 * Scheduled agent that, once an hour, removes story rows whose expires time is more than
 * StoryRemovalTime hours old (default 4). It audits any nonzero removal and reports the count as
 * the event status.
 */
using System;
using MySql.Data.MySqlClient;
using System.Data.Common;
using Flow.Common;

namespace D2_Service
{
    //
    //  Manages removal of Stories whose expiration time is in the past
    //
	internal class ExpiredStoryAgent : D2ScheduledEvent
	{

		internal ExpiredStoryAgent(D2Subscription SubscriptionIn) : base(SubscriptionIn, "Expired Story Manager")
		{

		}

		internal override DateTime NextRunTime
		{
			get
			{
				if (LastRunTime == null)
					return System.DateTime.Now;

				return LastRunTime.Value.AddHours(1);
			}
		}

		internal override void RunEvent()
		{
			this.IsRunning = true;
			try
			{
				using (MySqlConnection serviceDatabaseConnection = QuickDataHelper.GetDBConnection(this.EventSubscription.GetSubscriptionConnection.ConnectionString))
				{
					serviceDatabaseConnection.Open();
                    // A non-numeric StoryRemovalTime makes Convert.ToInt32 throw, which the catch
                    // below turns into an error status.
                    int storyRemovalHours = Convert.ToInt32(this.EventSubscription.GetPreference("StoryRemovalTime", "4"));
                    // The table is aliased as s in MySQL's multi-table DELETE form, and
                    // ROW_COUNT() then gives the deleted row count. With 4 hours, a story expiring
                    // at 08:00 is deleted by the first run after 12:00.
                    string sql = $"DELETE s FROM story s WHERE NOW() > DATE_ADD(s.`expires`, INTERVAL {storyRemovalHours} HOUR); SELECT ROW_COUNT() AS StoryRecordsDeleted; ";
					int deletedStoryRecordCount = Convert.ToInt32(QuickDataHelper.GetSingleObjectFromTable(serviceDatabaseConnection, sql, "StoryRecordsDeleted"));
					  // No audit entry is written when nothing was deleted.
					  if (deletedStoryRecordCount > 0)
					  {
						  AuditHelper.AddEntry(serviceDatabaseConnection, AuditHelper.AuditClass.SYSTEM, AuditHelper.AuditType.DELETED, $"[CLEAN] {deletedStoryRecordCount} expired story items", 0U);
					  }
					  this.UpdateEventStatus(serviceDatabaseConnection, $"{deletedStoryRecordCount} stories and associated media were expired", D2ScheduledEvent.SupportedStatus.G);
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
