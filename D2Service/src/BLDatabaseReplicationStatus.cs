/*
 * Checks the health of a MySQL replica every 60 seconds and stores the result as this event's
 * status. RunEvent opens a separate connection to the replica, built by GetSlaveConnectionString,
 * and reads one row of SHOW SLAVE STATUS. It turns that row into a message and a CurrentStatus by
 * checking conditions in priority order. It then opens the subscription's own database to store
 * the message. Any exception, including failure to reach the replica, goes to
 * UpdateEventErrorStatus instead.
 */
using BLSoft;
using Flow.Common;
using MySql.Data.MySqlClient;
using System;
using System.Linq;

namespace D2_Service
{
    class BLDatabaseReplicationStatus : D2ScheduledEvent
    {
        /// <summary>
        /// Seconds between runs, added to LastRunTime by NextRunTime.
        /// </summary>
        private readonly int RunInterval = 60;

        internal BLDatabaseReplicationStatus(D2Subscription SubscriptionIn)
            : base(SubscriptionIn, "Replication Monitor")
        {
        }

        internal override DateTime NextRunTime
        {
            get
            {
                // With no previous run the event is due at once. Otherwise a run at 10:00:00 makes
                // the next one due at 10:01:00.
                if (this.LastRunTime == null)
                {
                    return DateTime.Now;
                }
                else
                {
                    return this.LastRunTime.Value.AddSeconds(RunInterval);
                }
            }
        }

        internal override void RunEvent()
        {
            IsRunning = true;
            try
            {
                string slavestatus = string.Empty;

                // The replica connection uses credentials from preferences, not the subscription's
                // own connection.
                using (var connection = new MySqlConnection(this.GetSlaveConnectionString))
                {
                    connection.Open();

                    using (var cmd = new MySqlCommand("SHOW SLAVE STATUS; ", connection))
                    {
                        using (MySqlDataReader rdr = cmd.ExecuteReader())
                        {
                            // CurrentStatus is set to R before the row is read. Branches that do
                            // not assign it, the stopped IO thread and the large lag, therefore
                            // keep R.
                            this.CurrentStatus = D2ScheduledEvent.SupportedStatus.R;
                            if (rdr.HasRows && rdr.Read())
                            {
                                // Each column defaults when it is absent or null. A missing
                                // running flag counts as "No", a null lag counts as 0, and a
                                // missing text column becomes empty. GetOrdinal throws for a
                                // column the server does not report, so the names are checked here.
                                var columns = Enumerable.Range(0, rdr.FieldCount).Select(rdr.GetName).ToList();
                                string Slave_IO_Running = (columns.Contains("Slave_IO_Running")) ? rdr["Slave_IO_Running"].ToString() : "No";
                                string Slave_SQL_Running = (columns.Contains("Slave_SQL_Running")) ? rdr["Slave_SQL_Running"].ToString() : "No";
                                string Slave_IO_State = (columns.Contains("Slave_IO_State")) ? rdr["Slave_IO_State"].ToString() : string.Empty;
                                string Slave_SQL_State = (columns.Contains("Slave_SQL_Running_State")) ? rdr["Slave_SQL_Running_State"].ToString() : string.Empty;
                                int Seconds_Behind_Master = (columns.Contains("Seconds_Behind_Master") && rdr["Seconds_Behind_Master"] != DBNull.Value) ? Convert.ToInt32(rdr["Seconds_Behind_Master"]) : 0;
                                string Last_Error = (columns.Contains("Last_Error")) ? rdr["Last_Error"].ToString() : string.Empty;

                                // The first matching check wins, in this order: IO thread, SQL
                                // thread, lag over 600 seconds, any Last_Error, and only then
                                // healthy. A stopped IO thread is reported even when the lag and
                                // the error text are also bad.
                                if (Slave_IO_Running != "Yes")
                                {
                                    slavestatus = string.Format("The backup system replication agent IO thread is not running. Use Start Slave on the backup to start the process.");
                                }
                                else if (Slave_SQL_Running != "Yes")
                                {
                                    slavestatus = string.Format("The backup system replication agent SQL thread is not running. The error that caused this to stop is: {0}", Last_Error);
                                    this.CurrentStatus = D2ScheduledEvent.SupportedStatus.R;
                                }
                                else if (Seconds_Behind_Master > 600)
                                {
                                    slavestatus = string.Format("The backup system queue is {0} seconds behind the master. There could be a problem with queue processing or network connectivity. Watch on next pass to see if this value is reducing or increasing.", Seconds_Behind_Master);
                                }
                                else if (!string.IsNullOrEmpty(Last_Error))
                                {
                                    slavestatus = string.Format("The backup system replication agent has failed on the following error: {0}", Last_Error);
                                    this.CurrentStatus = D2ScheduledEvent.SupportedStatus.R;
                                }
                                else
                                {
                                    slavestatus = string.Format("The backup system replication is running well and is {0} seconds behind the master. IO state: {1} | SQL state: {2}", Seconds_Behind_Master, Slave_IO_State, Slave_SQL_State);
                                    this.CurrentStatus = D2ScheduledEvent.SupportedStatus.G;
                                }
                            }
                            else
                            {
                                // Reached when the server returns no row for SHOW SLAVE STATUS.
                                slavestatus = string.Format("Unable to retrieve backup status. There is a connection problem to the backup server. Replication may not be taking place.");
                                this.CurrentStatus = D2ScheduledEvent.SupportedStatus.R;
                            }
                        }
                    }
                }

                // The message is written to the subscription database, not to the replica.
                using (var DBConnection = QuickDataHelper.GetDBConnection(this.EventSubscription.GetSubscriptionConnection.ConnectionString))
                {
                    DBConnection.Open();

                    this.UpdateEventStatus(DBConnection, slavestatus, D2ScheduledEvent.SupportedStatus.G);
                }
            }
            catch (Exception exc)
            {
                this.UpdateEventErrorStatus(exc);
            }

            IsRunning = false;
        }

        /// <summary>
        /// The replica host, user and password come from preferences with a null default. The
        /// database name is taken from the subscription connection, so the replica must hold a
        /// schema of that same name.
        /// </summary>
        internal string GetSlaveConnectionString
        {
            get { return string.Format("server={0};user id={1};password={2};database={3};Persist Security Info=True;pooling=true;respect binary flags=false;CharSet=utf8;", this.EventSubscription.GetPreference("ReplicationSlaveLocation", null), this.EventSubscription.GetPreference("ReplicationSlaveUser", null), this.EventSubscription.GetPreference("ReplicationSlavePassword", null), this.EventSubscription.GetSubscriptionConnection.DBName); }
        }
    }
}
