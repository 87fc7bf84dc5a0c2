using System;
using MySql.Data.MySqlClient;
using System.Data.Common;
using Flow.Common;

namespace D2_Service
{
    //
    //  This class is responsible for cleaning out old unused Election Candidates
    //
	internal class ElectionCleanAgent : D2ScheduledEvent
	{

		internal ElectionCleanAgent(D2Subscription SubscriptionIn) : base(SubscriptionIn, "Election Cleaner")
		{

        }

        //
        //  Election agent agent will run at 2AM by default, or the time set in the Flow Administrator on the D2 Subscription Event tab
        //
		internal override DateTime NextRunTime
		{
			get
			{
				if (LastRunTime == null)
					return System.DateTime.Now;

				return GetTimeOfDayPreference(LastRunTime.Value, "ElectionCleanTimeOfDay", "02:00:00");
			}
		}

		internal override void RunEvent()
		{
			this.IsRunning = true;
			try
			{
				//  Get months to preserve                
				int monthsToSave = Convert.ToInt32(this.EventSubscription.GetPreference("STElectionCleanMonthsPreserve", "3"));


				// Delete all elc_choice items older than specified months                
				using (MySqlConnection conn = QuickDataHelper.GetDBConnection(this.EventSubscription.GetSubscriptionConnection.ConnectionString))
				{
					conn.Open();

					Int64 candidatesToDelete = (Int64)QuickDataHelper.GetSingleObjectFromTable(conn,
						$"SELECT COUNT(ID) candidateCount FROM elc_candidate WHERE id NOT IN (SELECT candidateID FROM elc_choice) AND lastModified <= DATE_SUB(NOW(), INTERVAL {monthsToSave} MONTH);",
						"candidateCount");

					if (candidatesToDelete > 0 && QuickDataHelper.SetDataRecord(conn,
						$"DELETE FROM elc_candidate WHERE id NOT IN (SELECT candidateID FROM elc_choice) AND lastModified <= DATE_SUB(NOW(), INTERVAL {monthsToSave} MONTH);") > 0)
					{
						AuditHelper.AddEntry(conn, AuditHelper.AuditClass.SYSTEM, AuditHelper.AuditType.DELETED,
							$"[CLEAN] {candidatesToDelete} elc_candidate items older than {monthsToSave} MONTH",
							0);
					}

					this.UpdateEventStatus(conn, $"{candidatesToDelete} unused candidates have been cleaned", D2ScheduledEvent.SupportedStatus.G);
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
