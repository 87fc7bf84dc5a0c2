/*
 * Runs the data management service. On start it loads settings and instances, opens the
 * remote-control host and wires its events, then loads subscriptions and starts two timers.
 * flowSubscriptions holds the live FlowSubscriptionInstance objects; remote events add, update,
 * remove, test and run entries in it. A one-shot timer that rearms itself every minute rereads the
 * subscription file when it is newer or missing, and rereads the ini settings. A daily timer
 * deletes old logs, and OnStop stops both timers and aborts the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Timers;

using MySql.Data.MySqlClient;

using BLSoft;
using D2RemoteControl;

namespace D2_Service
{
	public partial class D2ServiceCore : ServiceBase
	{
		/// <summary>
		/// Live subscriptions. Every lookup here uses exact, case-sensitive FlowUrl equality,
		/// unlike the case-insensitive matching in the subscription file.
		/// </summary>
		readonly List<FlowSubscriptionInstance> flowSubscriptions = new List<FlowSubscriptionInstance>();

		/// <summary>
		/// Created once with AutoReset off; each Elapsed run re-enables it itself.
		/// </summary>
		private Timer d2tmr=null;								// general purpose Timer that could be used for any purpose like monitoring progress or sitrep on db status
		private DateTime LastEndpointRefresh = DateTime.MinValue;

		private Timer logCleanTmr;
		private RemoteServiceHostCreator remoteService;
		private const int dayIntervalMs = 86400000;			// 24 hours

		public D2ServiceCore()
		{
			InitializeComponent();
		}

		// this is purely a function of needing debugging from the runtime environment with a direct call to the OnStart method rather than service start and stop etc.
		// in the case of using the service manager and console to start and stop, this is not needed ...
		internal void DoStart()
		{
			// Takes the same startup path as the service manager, with no arguments.
			OnStart(new string[0]);
		}

		/// <summary>
		/// Settings load first so the default database credentials exist before any subscription is
		/// created. A failure while opening the host is logged, and startup continues without
		/// remote control.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			if (DHelper.IsDebug)
			{
				ErrorLog.SetLogFilter(ErrorLogType.All);        // we will output a listing of the active system DB endpoints etc.
			}
			Globals.ReadIniPreferences();
			Globals.ReadInstances();

			ErrorLog.LogFileUsePID = false;
			ErrorLog.Log("** DMAN DATA MANAGEMENT SERVICE STARTED - VERSION " + DHelper.DManVersion + " **");
			try
			{
				// start the remote control service with the .binding ...
				remoteService = new RemoteServiceHostCreator();
				if(remoteService!=null)
				{
					// Handlers are attached before Host.Open, so no remote call can arrive while
					// an event is still unwired.
					remoteService.RemoteControlInstance.SubscriptionAddedEvent += RemoteControlInstance_SubscriptionAddedEvent;
					remoteService.RemoteControlInstance.SubscriptionRemovedEvent += RemoteControlInstance_SubscriptionRemovedEvent;
					remoteService.RemoteControlInstance.GetSubscriptionsEvent += RemoteControlInstance_GetSubscriptionsEvent;
					remoteService.RemoteControlInstance.TestDatabaseEvent += RemoteControlInstance_TestDatabaseEvent;
					remoteService.RemoteControlInstance.RunNowEvent += RemoteControlInstance_RunNowEvent;
					remoteService.Host.Open();
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Log("D2ServiceCore::OnStart", ex);
			}
			ErrorLog.Log(ErrorLogType.D2ServiceRuntime, "D2ServiceCore", "DMan Remote Control service now available");
			try
			{
				// CheckAndStartInternalServiceTimer calls RefreshSubscriptions again at once; that
				// call normally returns early because this read recorded the file's write time.
				RefreshSubscriptions();
				CheckAndStartInternalServiceTimer();
				StartLogCleanupTimer();
			}
			catch (Exception ex)
			{
				ErrorLog.Log("D2ServiceCore:OnStart", ex);
			}
		}

		/// <summary>
		/// Does nothing unless the file is newer than the last read or absent. With no readable
		/// list, it builds one from the comma-separated SettingsControl.GetSubscriptions value and
		/// saves it. Entries are only merged: names already live get their credentials updated, and
		/// live entries missing from the file stay. Exceptions go to the caller.
		/// </summary>
		private void RefreshSubscriptions()
		{
			try
			{
				if (!Globals.IfSubscriptionsModifed())
				{
					return;
				}
				var subscriptions = Globals.ReadSubscriptionXml();
				if (subscriptions==null)							// null list ?
				{
					subscriptions = new SubscriptionList();
					if (subscriptions != null)
					{
						// E.g. "a,,b" yields three entries; the empty one is saved, but
						// AddSubScription skips it.
						var serverList = SettingsControl.GetSubscriptions.Split(',');
						foreach(var server in serverList)
						{
							subscriptions.Add(new Subscription() { ServerName = server });
						}
					}
					Globals.SaveSubscriptionXml(subscriptions);
				}
				if(subscriptions.Count>0)
				{
					ErrorLog.Log(ErrorLogType.D2ServiceRuntime, "D2ServiceCore", String.Format("Found {0} saved subscriptions", subscriptions.Count));
					UpdateFlowSubscriptions(subscriptions);
				}
				else
				{
					ErrorLog.Log(ErrorLogType.D2ServiceRuntime, "D2ServiceCore","DMan service running but no BL system subscriptions have been added yet");
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Exact-name lookup; an unknown name yields a new settings object with an empty
		/// InstanceName instead of null.
		/// </summary>
		private InstanceSettings GetInstanceSettings(string name)
		{
			InstanceSettings settings = Globals.Instances.FirstOrDefault(x => x.InstanceName == name);
			if (settings == null)
			{
				settings = new InstanceSettings();
			}
			return settings;
		}


		/// <summary>
		/// AddSubScription catches and logs its own exceptions, so one bad entry does not stop the
		/// rest.
		/// </summary>
		internal void UpdateFlowSubscriptions(SubscriptionList subscriptions)
		{
			try
			{
				foreach (var subscription in subscriptions)
				{
					AddSubScription(subscription);
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Log("D2ServiceCore:UpdateFlowSubscriptions", ex);
			}
		}

		/// <summary>
		/// A new server name gets a FlowSubscriptionInstance. An empty user or password is replaced
		/// by the global MySQL defaults, which are also written back onto the Subscription. A name
		/// already live goes to UpdateSubScription instead.
		/// </summary>
		internal void AddSubScription(Subscription subscription)
		{
			try
			{
				if(!String.IsNullOrEmpty(subscription.ServerName))
				{ 
					var flowSubscription = flowSubscriptions.Find(x => x.FlowUrl == subscription.ServerName);
					if (flowSubscription == null)
					{
						if(string.IsNullOrEmpty(subscription.DatabaseUser))
						{
							subscription.DatabaseUser = Globals.MYSQLUserId;
						}
						if (string.IsNullOrEmpty(subscription.DatabasePassword))
						{
							subscription.DatabasePassword = Globals.MYSQLPassword;
						}
						var subscriptionInstance = new FlowSubscriptionInstance(subscription.ServerName, subscription.DatabaseUser, subscription.DatabasePassword, subscription.DatabaseParameters);
						if (subscriptionInstance!=null)
						{
							flowSubscriptions.Add(subscriptionInstance);
						}
					}
					else
					{
						UpdateSubScription(subscription);
					}
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Log("D2ServiceCore:AddSubscription", ex);
			}
		}

		/// <summary>
		/// Used by the remote add event: an unknown name goes through the Subscription overload,
		/// and a known one goes straight to UpdateSubScriptionInstance.
		/// </summary>
		internal void AddSubScription(string serverName, string databaseUser, string databasePassword, string databaseParameters)
		{
			try
			{
				if (!String.IsNullOrEmpty(serverName))
				{
					var flowSubscription = flowSubscriptions.Find(x => x.FlowUrl == serverName);
					if (flowSubscription == null)
					{
						AddSubScription(new Subscription() { ServerName = serverName, DatabaseUser = databaseUser, DatabasePassword = databasePassword, DatabaseParameters = databaseParameters });
					}
					else
					{
						UpdateSubScriptionInstance(flowSubscription, serverName, databaseUser, databasePassword, databaseParameters);
					}
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Log("D2ServiceCore:AddSubscription", ex);
			}
		}

		internal void UpdateSubScription(Subscription subscription)
		{
			UpdateSubScription(subscription.ServerName, subscription.DatabaseUser, subscription.DatabasePassword, subscription.DatabaseParameters);
		}

		/// <summary>
		/// Updates only an existing live entry; an unknown or empty name is ignored.
		/// </summary>
		internal void UpdateSubScription(string serverName, string databaseUser, string databasePassword, string databaseParameters)
		{
			try
			{
				if(!String.IsNullOrEmpty(serverName))
				{ 
					var flowSubscription = flowSubscriptions.Find(x => x.FlowUrl == serverName);
					if (flowSubscription != null)
					{
						UpdateSubScriptionInstance(flowSubscription, serverName, databaseUser, databasePassword, databaseParameters);
					}
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Log("D2ServiceCore:UpdateFlowSubscription", ex);
			}
		}


		/// <summary>
		/// An empty user or password falls back to the global defaults; parameters are assigned as
		/// given, null or empty included.
		/// </summary>
		internal void UpdateSubScriptionInstance(FlowSubscriptionInstance instance, string serverName, string databaseUser, string databasePassword, string databaseParameters)
		{
			try
			{
				if (instance!=null)
				{
					if (string.IsNullOrEmpty(databaseUser))
					{
						databaseUser = Globals.MYSQLUserId;
					}
					if (string.IsNullOrEmpty(databasePassword))
					{
						databasePassword = Globals.MYSQLPassword;
					}
					instance.DatabaseUserName = databaseUser;
					instance.DatabasePassword = databasePassword;
					instance.DatabaseParameters = databaseParameters;
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Log("D2ServiceCore:UpdateFlowSubscription", ex);
			}
		}

		// use the current subscription list and import the subscriptioninstance properties to the Remote control items and signal done... reuseing the internal objects for convenience...
		private List<SubscriptionItem> RemoteControlInstance_GetSubscriptionsEvent()
		{
			try
			{
				// On any exception the partial list is dropped and an empty list is returned.
				var subscriptions = new List<SubscriptionItem>();
				foreach(var subscriptionInstance in flowSubscriptions)
				{
					var sitem = new SubscriptionItem() { Status = subscriptionInstance.Status.ToString(), System = subscriptionInstance.ProductOption,
														 FlowUrl = subscriptionInstance.FlowUrl, DatabaseUser = subscriptionInstance.DatabaseUserName,
														 DatabasePassword = subscriptionInstance.DatabasePassword, DatabaseParameters = subscriptionInstance.DatabaseParameters };
					subscriptions.Add(sitem);
				}
				return subscriptions;
			}
			catch (Exception ex)
			{
				ErrorLog.Log("D2ServiceCore:SubscriptionAddedEvent", ex);
			}
			return new List<SubscriptionItem>();
		}

		private void RemoteControlInstance_TestDatabaseEvent(D2RemoteControl.TestDatabaseArgs e)
		{
			// Status becomes true only when a connection opens. Unknown URLs and subscriptions not
			// in RUNNING status leave it false.
			e.Status = false;
			try
			{
				var flowSubscription = flowSubscriptions.Find(x => x.FlowUrl == e.FlowUrl);
				if (flowSubscription != null)
				{
					if(flowSubscription.Status==SubscriptionStatus.RUNNING)
					{
						try
						{
							var connectionItem = flowSubscription.GetSubscriptionConnection;
							// The caller's parameters are set before ConnectionString is read, and
							// the builder then swaps in the caller's credentials. The test
							// therefore uses the stored connection with the supplied user,
							// password and parameters.
							connectionItem.DBParameters = e.Parameters;
							var mySqlConnectionStringBuilder = new MySqlConnectionStringBuilder(connectionItem.ConnectionString);
							{
								mySqlConnectionStringBuilder.UserID = e.UserId;
								mySqlConnectionStringBuilder.Password = e.Password;
							}
							// GetConnectionString(true) keeps the password in the string; the
							// using block closes the test connection right after Open succeeds.
							using (var dbConnection = QuickDataHelper.GetDBConnection(mySqlConnectionStringBuilder.GetConnectionString(true)))
							{
								if (dbConnection != null)
								{
									dbConnection.Open();
									e.Status = true;
								}
							}
						}
						catch 
						{
							// A connection failure is reported only as false and is not logged.
							e.Status = false;
						}
					}
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Log("D2ServiceCore:TestDatabaseEvent", ex);
			}
		}

		private void RemoteControlInstance_RunNowEvent(D2RemoteControl.RunNowArgs e)
		{
			try
			{
				// An unknown URL does nothing.
				var flowSubscription = flowSubscriptions.Find(x => x.FlowUrl == e.FlowUrl);
				if (flowSubscription != null)
				{
					flowSubscription.RunNow();
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Log("D2ServiceCore:RunNowEvent", ex);
			}
		}

		private void RemoteControlInstance_SubscriptionAddedEvent(object sender, AddUpdateSubscriptionArgs e)
		{
			try
			{
				ErrorLog.Log(ErrorLogType.D2ServiceRuntime, "D2ServiceCore:SubscriptionAdded", "Subscription " + e.ServerName + " being added ...");
				AddSubScription(e.ServerName, e.DatabaseUser, e.DatabasePassword, e.DatabaseParameters);
			}
			catch (Exception ex)
			{
				ErrorLog.Log("D2ServiceCore:SubscriptionAddedEvent", ex);
			}
		}

		private void RemoteControlInstance_SubscriptionRemovedEvent(object sender, RemoveSubscriptionArgs e)
		{
			try
			{
				ErrorLog.Log(ErrorLogType.D2ServiceRuntime, "D2ServiceCore:SubscriptionRemoved", "Subscription " + e.Subscription + " being removed ...");
				// The instance leaves the list before Dispose, so later lookups no longer find it.
				var flowSubscription = flowSubscriptions.Find(x => x.FlowUrl == e.Subscription);
				if(flowSubscription!=null)
				{
					flowSubscriptions.Remove(flowSubscription);
					flowSubscription.Dispose();
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Log("D2ServiceCore:SubscriptionRemovedEvent", ex);
			}
		}

		/// <summary>
		/// Abort closes the host at once rather than waiting for calls in progress.
		/// </summary>
		protected override void OnStop()
		{
			StopLogCleanupTimer();
			d2tmr?.Stop();
			remoteService?.Host?.Abort();
			ErrorLog.Log("** DMAN DATA MANAGEMENT SERVICE STOPPED **");
		}

		/// <summary>
		/// Creates the timer on first use, then runs the handler on the calling thread instead of
		/// waiting for an interval; that run arms the timer.
		/// </summary>
		private void CheckAndStartInternalServiceTimer()
		{
			if (d2tmr == null)														// no event timer yet ...
			{
				d2tmr = new Timer();
				if (d2tmr != null)
				{
					d2tmr.Elapsed += d2tmr_Elapsed;
					d2tmr.AutoReset = false;
				}
			}
			if (d2tmr != null)                                                     // if its present, fire it right away to trigger the actions
			{
				d2tmr_Elapsed(null, null);
			}
		}

		/// <summary>
		/// Each run rechecks the subscription file and ini settings. In finally it sets a 60000 ms
		/// interval and re-enables the timer, so runs never overlap and a failed run still
		/// schedules the next one.
		/// </summary>
		private void d2tmr_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				RefreshSubscriptions();
				Globals.ReadIniPreferences();
			}
			catch (Exception ex)
			{
				ErrorLog.Log("EventTimer", ex);
			}
			finally
			{
				if (d2tmr != null)													// timer keeps running with reduced check-in hopefully
				{
					d2tmr.Interval = 60000;
					d2tmr.Enabled = true;
				}
				if (Globals.Verbose)
				{
					ErrorLog.Log(ErrorLogType.D2ServiceRuntime, "Event Timer Done!");
				}
			}
		}

		private void logCleanTmr_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				ErrorLog.Log(ErrorLogType.D2ServiceSessionLog, String.Format("Fired Log Cleanip Timer at {0}", DateTime.Now));
				// E.g. with AutoDeleteLogsOlderThan at 10, logs older than ten days before now are
				// flushed.
				ErrorLog.FlushOldLogs(DateTime.Now.AddDays(-Globals.AutoDeleteLogsOlderThan));
			}
			catch (Exception ex)
			{
				ErrorLog.Log("ErrorLog Cleanup", ex);
			}
		}

		/// <summary>
		/// The 24-hour interval means the first cleanup runs a day after start, not at start.
		/// </summary>
		private void StartLogCleanupTimer()
		{
			if (logCleanTmr == null)
			{
				logCleanTmr = new System.Timers.Timer(dayIntervalMs);
			}
			if (logCleanTmr != null)
			{
				if (!logCleanTmr.Enabled)                           // JIC somehow started w/o stopping ...
				{
					ErrorLog.Log(ErrorLogType.D2ServiceSessionLog, String.Format("Starting Log Cleanup Timer timer at {0}", DateTime.Now));
					logCleanTmr.Elapsed += logCleanTmr_Elapsed;
					logCleanTmr.Start();
				}
				else
				{
					ErrorLog.Log(ErrorLogType.D2ServiceSessionLog, "Log Cleanup Timer was already started");
				}
			}
			else
			{
				ErrorLog.Log(ErrorLogType.D2ServiceError, "Unable To Create Log Cleanup Timer");
			}
		}

		private void StopLogCleanupTimer()
		{
			logCleanTmr?.Stop();
		}
	}
}
