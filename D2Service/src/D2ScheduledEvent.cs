using System;
using System.Collections.Generic;
using BLSoft;
using MySql.Data.MySqlClient;

namespace D2_Service
{
	/// <summary>
	/// Base of every agent. Each run ends with a status call, which records the run (LastRunTime)
	/// and writes the agent's status row (d2_agent_status) that the Flow administrator reads.
	/// </summary>
	internal abstract class D2ScheduledEvent
	{
		internal enum SupportedStatus
		{
			G,
			R
		}

		protected D2ScheduledEvent(D2Subscription subscriptionIn, string utilityName)
		{
			EventSubscription = subscriptionIn;
			UtilityName = utilityName;
		}

		internal string UtilityName { get; }
		internal D2Subscription EventSubscription { get; }
		internal DateTime? LastRunTime { get; set; }
		internal bool IsRunning { get; set; }

		/// <summary>
		/// A red status set during a run outweighs the green one passed to UpdateEventStatus.
		/// </summary>
		internal SupportedStatus CurrentStatus { get; set; } = SupportedStatus.G;

		internal abstract DateTime NextRunTime { get; }

		internal abstract void RunEvent();

		internal Version FlowVersion => Version.TryParse(EventSubscription.GetPreference("FlowVersion", string.Empty), out Version version) ? version : new Version(0, 0);

		internal void UpdateEventStatus(MySqlConnection DBConn, string message, SupportedStatus status)
		{
			LastRunTime = DateTime.Now;
			QuickDataHelper.SetDataRecord(DBConn,
				"INSERT INTO d2_agent_status (agent, status, message, lastRun) VALUES (@agent, @status, @message, NOW()) ON DUPLICATE KEY UPDATE status=@status, message=@message, lastRun=NOW()",
				new Dictionary<string, object>
				{
					{ "agent", UtilityName },
					{ "status", (CurrentStatus == SupportedStatus.R ? SupportedStatus.R : status).ToString() },
					{ "message", message }
				});
		}

		internal void UpdateEventStatus(string message, SupportedStatus status)
		{
			using (var DBConn = QuickDataHelper.GetDBConnection(EventSubscription.GetSubscriptionConnection.ConnectionString))
			{
				DBConn.Open();
				UpdateEventStatus(DBConn, message, status);
			}
		}

		/// <summary>
		/// Logs the failure and writes it as a red status; a database that cannot be reached is only logged.
		/// </summary>
		internal void UpdateEventErrorStatus(Exception ex)
		{
			LastRunTime = DateTime.Now;
			ErrorLog.Log(UtilityName, ex);
			try
			{
				UpdateEventStatus(ex.Message, SupportedStatus.R);
			}
			catch (Exception statusException)
			{
				ErrorLog.Log(UtilityName + ":UpdateEventErrorStatus", statusException);
			}
		}

		/// <summary>
		/// The first time of day named by the preference (else by defaultTime, "HH:mm:ss") that comes after lastRun.
		/// </summary>
		internal DateTime GetTimeOfDayPreference(DateTime lastRun, string key, string defaultTime)
		{
			if (!TimeSpan.TryParse(EventSubscription.GetPreference(key, defaultTime), out TimeSpan timeOfDay))
			{
				timeOfDay = TimeSpan.Parse(defaultTime);
			}
			DateTime next = lastRun.Date.Add(timeOfDay);
			return next > lastRun ? next : next.AddDays(1);
		}

		internal int GetIntPreference(string key, int defaultValue)
		{
			return int.TryParse(EventSubscription.GetPreference(key, null), out int value) ? value : defaultValue;
		}

		internal void DeleteAgentStatus(MySqlConnection DBConn, string agentName)
		{
			QuickDataHelper.SetDataRecord(DBConn, "DELETE FROM d2_agent_status WHERE agent=@agent", new Dictionary<string, object> { { "agent", agentName } });
		}
	}
}
