/*
 * Removes named assets whose expiry has passed, at most once an hour. RunEvent brackets RunAging
 * with IsRunning. RunAging opens one connection, deletes every named_asset row with expiry before
 * the database's NOW(), audits the deletion when rows were removed, and always writes a status
 * line. Failures are caught inside RunAging and reported as an error status, so RunEvent always
 * reaches the line that clears IsRunning.
 */
using System;
using BLSoft;
using Flow.Common;
using MySql.Data.MySqlClient;

namespace D2_Service
{
    class ExpiredAssetAgent : D2ScheduledEvent
    {
        internal ExpiredAssetAgent(D2Subscription SubscriptionIn)
            : base(SubscriptionIn, "Expired Asset Manager") { }

        /// <summary>
        /// At what time should the event run? Depends on previous runtime...
        /// </summary>
        internal override DateTime NextRunTime
        {
            get
            {
                // With no previous run the event is due at once; after that it is due one hour
                // after LastRunTime, so a last run at 02:10 makes it due at 03:10.
                if (!LastRunTime.HasValue) return DateTime.Now;
                else return LastRunTime.Value.AddHours(1);
            }
        }

        /// <summary>
        /// The real workload of the agent is done here...
        /// </summary>
        internal override void RunEvent()
        {
            IsRunning = true;
            RunAging();
            IsRunning = false;
        }

        public void RunAging()
        {
            try
            {
                // Stays 0 when nothing expired, so the status line still reports "0 expired assets
                // were removed".
                Int32 NamedAssetsDeleted = 0;

                // initial conn...
                using (MySqlConnection DBConn = QuickDataHelper.GetDBConnection(EventSubscription.GetSubscriptionConnection.ConnectionString))
                {
                    DBConn.Open();
                    using (MySqlCommand cmd = new MySqlCommand())
                    {
                        cmd.Connection = DBConn;
                        cmd.CommandType = System.Data.CommandType.Text;
                        if (Globals.Verbose)
                        {
                            ErrorLog.Log(ErrorLogType.DIAGNOSTIC, "ExpiredAssetAgent - DELETE FROM named_asset WHERE expiry < NOW()");
                        }
                        cmd.CommandText = "DELETE FROM named_asset WHERE expiry < NOW()";
                        Int32 AssetCleanupCount = cmd.ExecuteNonQuery();
                        // The diagnostic log line and the audit entry are written only when rows
                        // were actually deleted; the status update below runs either way.
                        if (AssetCleanupCount > 0)
                        {
                            ErrorLog.Log(ErrorLogType.DIAGNOSTIC, String.Format("ExpiredAssetAgent Delete {0} expired named assets from named_asset table", AssetCleanupCount));
                            NamedAssetsDeleted = AssetCleanupCount;
                            AuditHelper.AddEntry(DBConn, AuditHelper.AuditClass.SERVICE, AuditHelper.AuditType.DELETE, String.Format("[CLEAN] {0} expired named_asset items", AssetCleanupCount));
                        }
                        UpdateEventStatus(DBConn, String.Format("{0} expired assets were removed", NamedAssetsDeleted), D2ScheduledEvent.SupportedStatus.G);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including opening the connection, ends here as an error status and
                // is not rethrown.
                UpdateEventErrorStatus(ex);
            }
        }
    }
}
