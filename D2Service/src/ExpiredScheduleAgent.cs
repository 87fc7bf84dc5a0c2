/*
 * Ages out old schedule rows from whichever schedule tables the subscription's Flow version
 * supports. RunAging first removes the status record stored under "Expired Program Manager". It
 * then compares FlowVersion with four threshold versions to build a list of TableInfo entries.
 * Each entry names a schedule table, a master schedule table, or both. All deletes and their audit
 * entries run in one transaction on one connection, and a status line reports the total removed.
 * RunEvent passes Globals.ProgramsMonthsBackToAge as the age limit and clears IsRunning
 * afterwards, since RunAging catches its own errors.
 */
using System;
using System.Collections.Generic;
using BLSoft;
using Flow.Common;
using MySql.Data.MySqlClient;

namespace D2_Service
{
    class ExpiredScheduleAgent : D2ScheduledEvent
    {
        /// <summary>
        /// Minimum FlowVersion values, each compared with &gt;= to decide whether a group of tables
        /// is added to the cleanup list; they are cumulative, so a newer version gets every earlier
        /// group too.
        /// </summary>
        System.Version brandingVersion = new System.Version(10, 4, 4, 3);
        System.Version sponsorSpotVersion = new System.Version(12, 4, 3, 3);
        System.Version channelSegmentVersion = new System.Version(13, 5, 3, 2);
        System.Version recurringEventVersion = new System.Version(14, 12, 2, 4);

        internal ExpiredScheduleAgent(D2Subscription SubscriptionIn)
            : base(SubscriptionIn, "Expired Schedule Manager") { }

        /// <summary>
        /// At what time should the event run? Depends on previous runtime...
        /// </summary>
        internal override DateTime NextRunTime
        {
            get
            {
                if (!LastRunTime.HasValue) return DateTime.Now;
                else return GetTimeOfDayPreference(LastRunTime.Value, "ExpireSchedulesTimeOfDay", "03:00:00");
            }
        }

        /// <summary>
        /// The real workload of the agent is done here...
        /// </summary>
        internal override void RunEvent()
        {
            IsRunning = true;
            // The month limit comes from a global setting here, not from a subscription preference
            // as in the other cleaners.
            RunAging(Globals.ProgramsMonthsBackToAge);
            IsRunning = false;
        }

        /// <summary>
        /// Removes schedule items older than the given number of months
        /// from the schedule tables supported by the installed version.
        /// </summary>
        public void RunAging(Int32 MonthsBackToAge)
        {
            try
            {
                Int32 SchedulesDeleted = 0;
                List<TableInfo> TablesToClear = new List<TableInfo>();

                using (MySqlConnection DBConn = QuickDataHelper.GetDBConnection(EventSubscription.GetSubscriptionConnection.ConnectionString))
                {
                    DBConn.Open();
                    // Runs on the same connection before any table is chosen, clearing the status
                    // entry kept under that name.
                    DeleteAgentStatus(DBConn, "Expired Program Manager");

                    // add tables to be cleaned based on a published version they can exist in...
                    if (FlowVersion >= brandingVersion)
                    {
                        TablesToClear.Add(new TableInfo() { Name = "named asset", ScheduleTable = "named_asset_schedule", MasterScheduleTable = "named_asset_schedule_master" });
                        TablesToClear.Add(new TableInfo() { Name = "program", ScheduleTable = "program_schedule", MasterScheduleTable = "program_schedule_master" });
                    }
                    if (FlowVersion >= sponsorSpotVersion)
                    {
                        TablesToClear.Add(new TableInfo() { Name = "sponsor spot", ScheduleTable = "sponsor_spot_schedule", MasterScheduleTable = "sponsor_spot_schedule_master" });
                    }
                    if (FlowVersion >= channelSegmentVersion)
                    {
                        TablesToClear.Add(new TableInfo() { Name = "channel segment", ScheduleTable = "channel_segment_schedule" });
                    }
                    if (FlowVersion >= recurringEventVersion)
                    {
                        TablesToClear.Add(new TableInfo() { Name = "event", ScheduleTable = "event_schedule" });
                    }

                    // clean up all the tables now...
                    if (TablesToClear.Count > 0)
                    {
                        // One transaction covers every table, so the cleanup is committed for all
                        // tables together or rolled back for all of them.
                        using (MySqlTransaction trans = DBConn.BeginTransaction())
                        {
                            try
                            {
                                foreach (TableInfo t in TablesToClear)
                                {
                                    using (MySqlCommand cmd = new MySqlCommand())
                                    {
                                        // Empty table names are skipped, which is how the channel
                                        // segment and event entries get only a schedule delete and
                                        // no master delete.
                                        if (!String.IsNullOrEmpty(t.ScheduleTable))
                                        {
                                            cmd.Connection = DBConn;
                                            cmd.CommandType = System.Data.CommandType.Text;
                                            // With MonthsBackToAge 6, rows whose start lies before
                                            // the database's current time minus six months are
                                            // deleted; the comparison is strict, unlike the as-run
                                            // cleaner's <=.
                                            cmd.CommandText = String.Format("DELETE FROM {0} WHERE start < DATE_SUB(NOW(), INTERVAL {1} MONTH)", t.ScheduleTable, MonthsBackToAge);
                                            Int32 scheduleCount = cmd.ExecuteNonQuery();
                                            if (scheduleCount > 0)
                                            {
                                                SchedulesDeleted += scheduleCount;
                                                AuditHelper.AddEntry(DBConn, AuditHelper.AuditClass.SERVICE, AuditHelper.AuditType.DELETE, String.Format("[CLEAN] {0} {1} items older than {2} MONTH(S)", scheduleCount, t.ScheduleTable, MonthsBackToAge));
                                            }
                                        }

                                        if (!String.IsNullOrEmpty(t.MasterScheduleTable))
                                        {
                                            cmd.Connection = DBConn;
                                            cmd.CommandType = System.Data.CommandType.Text;
                                            // Master rows are removed only when recurrenceRule IS
                                            // NULL, so old masters that still carry a recurrence
                                            // rule are kept even after the cutoff.
                                            cmd.CommandText = String.Format("DELETE FROM {0} WHERE start < DATE_SUB(NOW(), INTERVAL {1} MONTH) AND recurrenceRule IS NULL", t.MasterScheduleTable, MonthsBackToAge);
                                            Int32 scheduleCount = cmd.ExecuteNonQuery();
                                            if (scheduleCount > 0)
                                            {
                                                SchedulesDeleted += scheduleCount;
                                                AuditHelper.AddEntry(DBConn, AuditHelper.AuditClass.SERVICE, AuditHelper.AuditType.DELETE, String.Format("[CLEAN] {0} {1} items older than {2} MONTH", scheduleCount, t.MasterScheduleTable, MonthsBackToAge));
                                            }
                                        }
                                    }
                                }
                                trans.Commit();
                            }
                            catch (Exception ex)
                            {
                                // A failure on any table undoes the deletes for all tables. The
                                // error is logged here and not rethrown, so the status line below
                                // still reports with a normal status and a count of 0.
                                trans.Rollback();
                                // The rollback restored every row counted so far.
                                SchedulesDeleted = 0;
                                ErrorLog.Log(ErrorLogType.ERROR, EventSubscription.FlowUrl, "ExpiredSchedulesAgent - Error: " + ex.Message);
                            }
                        }
                    }
                    // Also reached when no table matched the version, in which case no transaction
                    // is opened and the count is 0.
                    UpdateEventStatus(DBConn, String.Format("Removed {0} schedule items older than {1} month", SchedulesDeleted, MonthsBackToAge), D2ScheduledEvent.SupportedStatus.G);
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the transaction, such as opening the connection or
                // clearing the old status record.
                UpdateEventErrorStatus(ex);
            }
        }

        /// <summary>
        /// Internal class used to wrap the names of a schedule table and its master table...
        /// </summary>
        public class TableInfo
        {
            /// <summary>
            /// Either table name may be left null; RunAging checks each with IsNullOrEmpty before
            /// building a delete.
            /// </summary>
            public String ScheduleTable
            {
                get;
                set;
            }

            public String MasterScheduleTable
            {
                get;
                set;
            }
            public String Name
            {
                get;
                set;
            }
        }
    }
}
