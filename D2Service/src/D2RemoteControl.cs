/*
 * Implements the remote-control contract as one shared object that keeps the subscription XML file
 * up to date and raises events for the hosting service to act on. Add and remove calls normalise
 * the server name, update the file through Globals, and raise SubscriptionAddedEvent or
 * SubscriptionRemovedEvent only after the save succeeds. Listing, database tests and run-now
 * requests do no work here: they pass to event handlers. TestDatabase reads its result back from
 * the Status the handler sets on the args object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

using D2RemoteControl;
using BLSoft;

namespace D2_Service
{
	/// <summary>
	/// Single instance mode sends every remote call to the same object, so handlers wired once by
	/// the host apply to all clients.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
	public class D2RemoteControl : ID2RemoteControl
	{
		// DMAN Control Methods embedded under D2RemoteControl to keep the namespace from being too complicated with seperated methods

		public delegate void SubscriptionAddedHandler(object sender, AddUpdateSubscriptionArgs e);
		public event SubscriptionAddedHandler SubscriptionAddedEvent;

		public delegate void SubscriptionRemovedHandler(object sender, RemoveSubscriptionArgs e);
		public event SubscriptionRemovedHandler SubscriptionRemovedEvent;

		public delegate List<SubscriptionItem> GetSubscriptionListHandler();
		/// <summary>
		/// GetSubscriptions invokes this directly, so a handler must be attached before any client
		/// calls it.
		/// </summary>
		public event GetSubscriptionListHandler GetSubscriptionsEvent;

		public class TestDatabaseArgs : EventArgs
		{
			public string FlowUrl { get; set; }
			public string UserId { get; set; }
			public string Password { get; set; }
			/// <summary>
			/// Set by the handler during the synchronous invoke, then returned by TestDatabase.
			/// </summary>
			public bool Status { get; set; }

			public string Parameters { get; set; }
		}
		public delegate void TestDatabaseHandler(TestDatabaseArgs e);
		public event TestDatabaseHandler TestDatabaseEvent;

		public class RunNowArgs : EventArgs
		{
			public string FlowUrl { get; set; }
		}
		public delegate void RunNowEventHandler(RunNowArgs e);
		public event RunNowEventHandler RunNowEvent;

		public void DoWork()
		{
		}

		/// <summary>
		/// Adds or updates by server name, compared without regard to case. A matching entry keeps
		/// its stored name and gets the new credentials; otherwise a new entry is appended. A
		/// missing file starts an empty list. Returns true only if the save succeeded.
		/// </summary>
		private bool AddToSubscriptionListFile(string serverName, string databaseUser, string databasePassword, string databaseParameters)
		{
			bool blnReturn = false;
			try
			{ 
				SubscriptionList subscriptions = Globals.ReadSubscriptionXml();
				if(subscriptions==null)
				{
					subscriptions = new SubscriptionList();
				}
				if(subscriptions!=null)
				{
					Subscription subscription = subscriptions.Find(x => string.Compare(x.ServerName, serverName, true)==0);
					if(subscription==null)
					{ 
						subscriptions.Add(new Subscription() { ServerName = serverName, DatabaseUser = databaseUser, DatabasePassword = databasePassword, DatabaseParameters = databaseParameters });
						blnReturn = Globals.SaveSubscriptionXml(subscriptions);
					}
					else
					{ 
						subscription.DatabaseUser = databaseUser;
						subscription.DatabasePassword = databasePassword;
						subscription.DatabaseParameters = databaseParameters;
						blnReturn = Globals.SaveSubscriptionXml(subscriptions);
					}
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Log("RemoveFromSubscriptionListFile", ex);
			}
			return blnReturn;
		}

		/// <summary>
		/// Removes every entry whose name matches without regard to case, and saves only if at
		/// least one was removed. An unknown name returns false and leaves the file untouched.
		/// </summary>
		private bool RemoveFromSubscriptionListFile(string serverName)
		{
			bool blnReturn = false;
			try
			{ 
				SubscriptionList subscriptions = Globals.ReadSubscriptionXml();
				if(subscriptions!=null)
				{
					if (subscriptions.RemoveAll(x => string.Compare(x.ServerName, serverName, true) == 0) > 0)
					{
						blnReturn = Globals.SaveSubscriptionXml(subscriptions);
					}
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Log("RemoveFromSubscriptionList", ex);
			}
			return blnReturn;
		}

		public bool AddUpdateSubscription(string serverName, string databaseUser, string databasePassword, string databaseParameters)
		{
			try
			{
				// Normalising keeps file entries and event args in one form, e.g. " srv1// "
				// becomes "srv1", because TrimEnd strips all trailing slashes.
				serverName = serverName.Trim();
				if(serverName.EndsWith("/"))
				{
					serverName = serverName.TrimEnd('/');
				}
				bool blnReturn = AddToSubscriptionListFile(serverName, databaseUser, databasePassword, databaseParameters);
				if (blnReturn )
				{
					// Handlers run only after a successful save; a failed save returns false and
					// raises nothing.
					SubscriptionAddedEvent?.Invoke(this, new AddUpdateSubscriptionArgs(serverName, databaseUser, databasePassword, databaseParameters));
				}
				return blnReturn;
			}
			catch (Exception ex)
			{
				// A null serverName throws at Trim and ends here with false.
				ErrorLog.Log(ErrorLogType.D2ServiceError, serverName, String.Format("DMan Remote Service Call Error: {0}", ex.Message));
				return false;
			}
		}

		public bool RemoveSubscription(string serverName)
		{
			try
			{
				serverName = serverName.Trim();
				if(serverName.EndsWith("/"))
				{
					serverName = serverName.TrimEnd('/');
				}
				bool blnReturn =RemoveFromSubscriptionListFile(serverName);
				if (blnReturn)
				{
					SubscriptionRemovedEvent?.Invoke(this, new RemoveSubscriptionArgs(serverName));
				}
				return blnReturn;
			}
			catch (Exception ex)
			{
				ErrorLog.Log(ErrorLogType.D2ServiceError, serverName, String.Format("DMan Remote Service Call Error: {0}", ex.Message));
				return false;
			}
		}

		public List<SubscriptionItem> GetSubscriptions()
		{
			ErrorLog.Log(ErrorLogType.D2ServiceSessionLog, "GetSubscriptions call to remote service control made","Remote Control");
			return GetSubscriptionsEvent();
		}

		public void ClearCurrentLog()
		{
			ErrorLog.ClearCurrentLog();
		}

		/// <summary>
		/// FlowUrl gets the same normalisation as the add path so the handler can match it against
		/// stored names. A null URL stays null, and with no handler attached Status stays false.
		/// </summary>
		public bool TestDatabase(string flowUrl, string databaseUser, string databasePassword, string databaseParameters)
		{
			ErrorLog.Log(ErrorLogType.D2ServiceSessionLog, "TestDatabase call to remote service control made","Remote Control");
			var args = new TestDatabaseArgs
			{
				FlowUrl = flowUrl?.Trim().TrimEnd('/'),
				UserId = databaseUser,
				Password = databasePassword,
				Parameters = databaseParameters
			};
			TestDatabaseEvent?.Invoke(args);
			return args.Status;
		}

		public void RunNow(string flowUrl)
		{
			var args = new RunNowArgs
			{
				FlowUrl = flowUrl?.Trim().TrimEnd('/')
			};
			// The caller learns nothing about whether a matching subscription existed.
			RunNowEvent?.Invoke(args);
		}
	}

	public class RemoveSubscriptionArgs : EventArgs
	{
		public string Subscription { get; set; }
		public RemoveSubscriptionArgs(string SubscriptionIn)
		{
			Subscription = SubscriptionIn;
		}
	}
}
