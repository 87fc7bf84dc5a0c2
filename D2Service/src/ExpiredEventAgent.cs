/*
 * Scheduled agent that, each hour, deletes event rows whose expires time is more than
 * EventRemovalTime hours in the past (default 4) and writes the number removed to the event
 * status. Any error, including a non-numeric preference, goes to UpdateEventErrorStatus.
 */
using System;
using MySql.Data.MySqlClient;
using System.Data.Common;
using Flow.Common;

namespace D2_Service
{
    //
    //  Manages removal of expired Flow Events
    //
	internal class ExpiredEventAgent : D2ScheduledEvent
	{

		internal ExpiredEventAgent(D2Subscription SubscriptionIn) : base(SubscriptionIn, "Expired Event Manager")
		{

		}

		internal override DateTime NextRunTime
		{
			get
			{
				if (LastRunTime == null)
					return DateTime.Now;

				// The first run happens at once; later runs follow one hour after the previous
				// run.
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
                    int eventRemovalHours = Convert.ToInt32(this.EventSubscription.GetPreference("EventRemovalTime", "4"));
                    // ROW_COUNT() in the same batch returns the rows the DELETE removed and is
                    // read back as one value. With the default of 4, an event expiring at 10:00 is
                    // deleted by the first run after 14:00.
                    string sql = $"DELETE FROM event WHERE NOW() > DATE_ADD(expires, INTERVAL {eventRemovalHours} HOUR); SELECT ROW_COUNT() AS EventRecordsDeleted; ";
					  int deletedEventRecordCount = Convert.ToInt32(QuickDataHelper.GetSingleObjectFromTable(serviceDatabaseConnection, sql, "EventRecordsDeleted"));
					  this.UpdateEventStatus(serviceDatabaseConnection, $"{deletedEventRecordCount} events were found to be expired", D2ScheduledEvent.SupportedStatus.G);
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
