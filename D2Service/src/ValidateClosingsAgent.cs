using System;
using MySql.Data.MySqlClient;
using System.Data.Common;

namespace D2_Service
{
	internal class ValidateClosingsAgent : D2ScheduledEvent
	{
		private bool isSupported = true;

		internal ValidateClosingsAgent(D2Subscription SubscriptionIn) : base(SubscriptionIn, "Validate Closings Manager")
		{
			Version versionWhereItStarted = new Version(8, 12, 2, 2); // release/8.12.2.2
			if (versionWhereItStarted != null)
				isSupported = this.FlowVersion >= versionWhereItStarted;
		}

		internal override DateTime NextRunTime
		{
			get
			{
				if (LastRunTime == null)
					return System.DateTime.Now;

				return LastRunTime.Value.AddMinutes(1);
			}
		}

		internal override void RunEvent()
		{
			this.IsRunning = true;
			try
			{
				if (this.isSupported)
				{
					using (MySqlConnection conn = QuickDataHelper.GetDBConnection(this.EventSubscription.GetSubscriptionConnection.ConnectionString))
					{
						conn.Open();

						// Only rows with output=1 are touched, so a closing already taken offline
						// is not counted again on later runs.
						int updateCount = QuickDataHelper.SetDataRecord(conn, "UPDATE closing_institution SET output=0 where output=1 AND validUntil <= NOW()");

						this.UpdateEventStatus(conn, $"{updateCount} Closing(s) put offline that are no longer valid", D2ScheduledEvent.SupportedStatus.G);
					}
				}
				else
				{
					this.UpdateEventStatus($"Closings Validated Successfully", D2ScheduledEvent.SupportedStatus.G);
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
