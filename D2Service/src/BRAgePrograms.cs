/*
 * Ages out old schedule rows and removes resources marked unavailable that have no recent
 * schedule, across five resource kinds. It then purges old non-recurring master schedule rows and,
 * when FlowVersion allows, expired named snipes. RunEvent hands the months setting to RunAging,
 * which works over one connection. Each step there runs in its own transaction, so a failing step
 * is rolled back and logged while later steps still run. Each delete that removes rows adds an
 * audit entry on the same connection. The count of removed resources and snipes ends up in the
 * event status.
 */
using BLSoft;
using Flow.Common;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace D2_Service
{
    /// <summary>
    /// Agent for Brando to clean outdated entries from Brando schedule table and programs that are no longer available and have no schedule assigned.
    /// </summary>
    class BRAgePrograms : D2ScheduledEvent
    {
        internal BRAgePrograms(D2Subscription SubscriptionIn)
            : base(SubscriptionIn, "Expired Program Manager")
        {
        }

        internal override DateTime NextRunTime
        {
            get
            {
                // Runs daily at the ExpireProgramsTimeOfDay preference, default 03:00:00. The very
                // first run happens at once.
                if (this.LastRunTime == null) { return DateTime.Now; } else { return GetTimeOfDayPreference(this.LastRunTime.Value, "ExpireProgramsTimeOfDay", "03:00:00"); }
            }
        }

        internal override void RunEvent()
        {
            IsRunning = true;

            // RunAging catches its own exceptions and reports them through the event status, so
            // control returns here to clear IsRunning.
            RunAging(Globals.ProgramsMonthsBackToAge);

            IsRunning = false;
        }

        /// <summary>
        /// Deletes expired items from 'bug_schedule', 'bumper_schedule', 'lower3rd_schedule', 'next_schedule', 'program_schedule', 'master_schedule', 'snipe_named' tables and deletes the programs that are not available and have no schedule.
        /// </summary>
        /// <param name="MonthsBackToAge"></param>
        public void RunAging(int MonthsBackToAge)
        {
            // MonthsBackToAge sets the cutoff for schedule and master_schedule rows. For example,
            // 6 removes schedule rows whose start is more than six months before now. The
            // unavailable-resource check further down uses its own fixed one-month window instead.
            try
            {
                // Each entry pairs a resource table with its schedule table and the master_schedule
                // resource types that point at it. Table is also the prefix of the foreign key column
                // in the schedule table, for example programID in program_schedule.
                List<TableInfo> tables = new List<TableInfo>()
                {
                    new TableInfo{ Name="bug", Table="bug", ScheduleTable="bug_schedule", ResourceTypes = new[] { BrandoResourceType.Bugs }},
                    new TableInfo{ Name="bumper", Table="bumper", ScheduleTable="bumper_schedule", ResourceTypes = new[] { BrandoResourceType.Bumpers }},
                    new TableInfo{ Name="lower 3rd", Table="lower3rd", ScheduleTable="lower3rd_schedule", ResourceTypes = new[] { BrandoResourceType.Lower3rds, BrandoResourceType.Lower3rdTails }},
                    new TableInfo{ Name="next up", Table="next", ScheduleTable="next_schedule", ResourceTypes = new[] { BrandoResourceType.Nexts }},
                    new TableInfo{ Name="program", Table="program", ScheduleTable="program_schedule", ResourceTypes = new[] { BrandoResourceType.Programs }},
                };

                // Counts deleted resource rows across all tables, plus expired snipes. Purged
                // schedule rows are audited but not added here.
                int deletedProgramsCount = 0;
                using (var connection = QuickDataHelper.GetDBConnection(this.EventSubscription.GetSubscriptionConnection.ConnectionString))
                {
                    // If no connection comes back, every delete is skipped and only the status
                    // update below runs.
                    if (connection != null)
                    {
                        connection.Open();

                        foreach (TableInfo x in tables)
                        {
                            using (MySqlCommand cmd = new MySqlCommand())
                            {
                                using (MySqlTransaction tran = connection.BeginTransaction())
                                {
                                    try
                                    {
                                        //Delete old schedules
                                        cmd.Connection = connection;
                                        cmd.CommandType = System.Data.CommandType.Text;
                                        // The comparison on start is strict, so a row starting
                                        // exactly at the cutoff stays.
                                        cmd.CommandText = string.Format("DELETE FROM {0} WHERE start < DATE_SUB(NOW(), INTERVAL {1} MONTH)", x.ScheduleTable, MonthsBackToAge);
                                        int deletedScheduleCount = cmd.ExecuteNonQuery();
                                        if (deletedScheduleCount > 0)
                                        {
                                            AuditHelper.AddEntry(connection, AuditHelper.AuditClass.Process, AuditHelper.AuditType.Remove, string.Format("[CLEAN] {0} {1} items older than {2} MONTH", deletedScheduleCount, x.ScheduleTable, MonthsBackToAge), 0);
                                        }

                                        // Each table's schedule purge commits on its own. A
                                        // failure for one table leaves the purges already made for
                                        // other tables in place.
                                        tran.Commit();
                                    }
                                    catch (Exception exc)
                                    {
                                        //write to log
                                        tran.Rollback();
                                        ErrorLog.Log(ErrorLogType.Standard, EventSubscription.FlowUrl, string.Format("BRAgePrograms - Error: {0}", exc.Message));
                                    }
                                }
                            }

                            using (MySqlCommand cmd = new MySqlCommand())
                            {
                                cmd.Connection = connection;
                                cmd.CommandType = System.Data.CommandType.Text;

                                MySqlDataReader reader = null;

                                //Get all programs that are not available.
                                List<int> unavailablePrograms = new List<int>();
                                // IDs are collected first and the reader is closed before any
                                // further command, because a MySQL connection allows only one open
                                // reader at a time.
                                cmd.CommandText = string.Format("SELECT id FROM {0} WHERE available = 0", x.Table);
                                reader = cmd.ExecuteReader();
                                if (reader != null)
                                {
                                    if (reader.HasRows)
                                    {
                                        while (reader.Read())
                                        {
                                            unavailablePrograms.Add(reader.GetInt32(0));
                                        }
                                    }
                                    reader.Close();
                                }

                                // Each unavailable resource gets its own transaction. A failure
                                // for one ID rolls back only that ID's deletes, and the loop moves
                                // on to the next ID.
                                foreach (int unavailableProgram in unavailablePrograms)
                                {
                                    using (MySqlTransaction tran = connection.BeginTransaction())
                                    {
                                        try
                                        {
                                            bool programNeedsToDelete = false;

                                            //Check if the program has schedule
                                            cmd.CommandText = string.Format("SELECT id FROM {0} WHERE {1}ID = @programID AND start > DATE_SUB(CURDATE(), INTERVAL 1 MONTH)", x.ScheduleTable, x.Table);
                                            cmd.Parameters.Clear();
                                            cmd.Parameters.AddWithValue("@programID", unavailableProgram);
                                            reader = cmd.ExecuteReader();
                                            if (reader != null)
                                            {
                                                // An empty result means no recent placement, so the
                                                // resource and its master entries are deleted.
                                                programNeedsToDelete = !reader.HasRows;
                                                reader.Close();
                                            }

                                            if (programNeedsToDelete)
                                            {
                                                //Delete master schedule entries of this resource kind
                                                cmd.CommandText = string.Format("DELETE FROM master_schedule WHERE resourceID = @resourceID AND FIND_IN_SET(resourceTypeID, @resourceTypes)");
                                                cmd.Parameters.Clear();
                                                cmd.Parameters.AddWithValue("@resourceID", unavailableProgram);
                                                // The enum values are cast to integers and joined by
                                                // commas into one parameter string.
                                                cmd.Parameters.AddWithValue("@resourceTypes", string.Join(",", x.ResourceTypes.Cast<int>()));
                                                cmd.ExecuteNonQuery();

                                                //Delete program
                                                cmd.CommandText = string.Format("DELETE FROM {0} WHERE id = @programID", x.Table);
                                                cmd.Parameters.Clear();
                                                cmd.Parameters.AddWithValue("@programID", unavailableProgram);

                                                int deletedProgram = cmd.ExecuteNonQuery();
                                                if (deletedProgram > 0)
                                                {
                                                    // Only rows actually deleted from the resource table
                                                    // add to the reported total.
                                                    deletedProgramsCount += deletedProgram;
                                                    AuditHelper.AddEntry(connection, AuditHelper.AuditClass.Process, AuditHelper.AuditType.Remove, string.Format("[CLEAN] remove {0} {1} deleted items", deletedProgram, x.Table), 0);
                                                }
                                            }

                                            //Commit transaction
                                            tran.Commit();
                                        }
                                        catch (Exception exc)
                                        {
                                            tran.Rollback();
                                            ErrorLog.Log(ErrorLogType.Standard, EventSubscription.FlowUrl, string.Format("BRAgePrograms - Error: {0}", exc.Message));
                                        }
                                    }
                                }


                            }
                        }


                        using (MySqlCommand cmd = new MySqlCommand())
                        {
                            using (MySqlTransaction tran = connection.BeginTransaction())
                            {
                                try
                                {
                                    //Delete old master schedules
                                    cmd.Connection = connection;
                                    cmd.CommandType = System.Data.CommandType.Text;
                                    // Only one-off master entries are aged. Rows with a
                                    // recurrenceRule are kept whatever their startTime.
                                    cmd.CommandText = string.Format("DELETE FROM master_schedule WHERE startTime < DATE_SUB(NOW(), INTERVAL {0} MONTH) AND recurrenceRule IS NULL", MonthsBackToAge);
                                    int deletedScheduleCount = cmd.ExecuteNonQuery();
                                    if (deletedScheduleCount > 0)
                                    {
                                        AuditHelper.AddEntry(connection, AuditHelper.AuditClass.Process, AuditHelper.AuditType.Remove, string.Format("[CLEAN] {0} master_schedule items older than {1} MONTH", deletedScheduleCount, MonthsBackToAge), 0);
                                    }

                                    tran.Commit();
                                }
                                catch (Exception exc)
                                {
                                    //write to log
                                    tran.Rollback();
                                    ErrorLog.Log(ErrorLogType.Standard, EventSubscription.FlowUrl, string.Format("BRAgePrograms - Error: {0}", exc.Message));
                                }
                            }
                        }

                        //For Flow v7.9.2.2 and after
                        Version bugversionfixed = new Version(7, 9, 2, 2);
                        // The named snipe purge runs only when FlowVersion is at least
                        // bugversionfixed. Otherwise snipe_named is left untouched.
                        if (FlowVersion >= bugversionfixed)
                        {
                            using (MySqlCommand cmd = new MySqlCommand())
                            {
                                using (MySqlTransaction tran = connection.BeginTransaction())
                                {
                                    try
                                    {
                                        cmd.Connection = connection;
                                        cmd.CommandType = System.Data.CommandType.Text;

                                        if (Globals.Verbose)
                                        {
                                            ErrorLog.Log(ErrorLogType.Verbose, "BRAgePrograms - DELETE FROM snipe_named WHERE expiry < NOW()");
                                        }

                                        // Rows whose expiry has already passed are deleted. Their
                                        // count is added to deletedProgramsCount, so the final
                                        // status includes them.
                                        cmd.CommandText = "DELETE FROM snipe_named WHERE expiry < NOW()";
                                        int numrows = cmd.ExecuteNonQuery();
                                        if (numrows > 0)
                                        {
                                            ErrorLog.Log(ErrorLogType.Verbose, string.Format("BRAgePrograms Delete {0} expired named snipes from snipe_named table", numrows));
                                            deletedProgramsCount += numrows;
                                            AuditHelper.AddEntry(connection, AuditHelper.AuditClass.Process, AuditHelper.AuditType.Remove, string.Format("[CLEAN] {0} expired snipe_named items", numrows), 0);
                                        }

                                        tran.Commit();
                                    }
                                    catch (Exception exc)
                                    {
                                        tran.Rollback();
                                        ErrorLog.Log(ErrorLogType.Standard, EventSubscription.FlowUrl, string.Format("BRAgePrograms - Error: {0}", exc.Message));
                                    }
                                }
                            }
                        }
                    }

                    // Runs after every step, including ones that were rolled back, and reports the
                    // combined count with status G. Failures of single steps show up only in the
                    // error log.
                    this.UpdateEventStatus(connection, string.Format("Removed {0} programs that are no longer available or scheduled", deletedProgramsCount), D2ScheduledEvent.SupportedStatus.G);
                }
            }
            catch (Exception exc)
            {
                // Reached for failures outside the per-step handlers, such as opening the
                // connection.
                this.UpdateEventErrorStatus(exc);
            }
        }


        /// <summary>
        /// Table, ScheduleTable and ResourceTypes feed the SQL built in RunAging. Name holds a
        /// readable label for the kind.
        /// </summary>
        public class TableInfo
        {
            public string Table { get; set; }
            public string ScheduleTable { get; set; }
            public string Name { get; set; }
            public BrandoResourceType[] ResourceTypes { get; set; }
        }
    }
}
