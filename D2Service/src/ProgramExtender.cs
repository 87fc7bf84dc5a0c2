/*
 * Fills the program_schedule table ahead of time from one recurring master entry. The constructor
 * turns the master into a template ProgramScheduleItem. Extend first asks NeedsExtending, which
 * reads the latest start already stored for that master and program and compares its date with
 * today plus the look-ahead days. When more rows are due and the frequency is daily or weekly,
 * each rule occurrence from today through that horizon is cloned from the template, given the
 * occurrence as start and the template's length for end, and written. The write skips rows that
 * already exist, so repeated runs add only the new dates.
 */
using BLSoft;
using MySql.Data.MySqlClient;
using RecurringRuleParser;
using System;
using System.Linq;

namespace D2_Service
{
    class ProgramExtender
    {
        /// <summary>
        /// Only checked for null: without a subscription neither method does anything.
        /// </summary>
        protected D2Subscription subscription = null;
        /// <summary>
        /// Supplies the frequency that picks the branch in Extend and the Rule whose Occurrences
        /// become the start times of new rows.
        /// </summary>
        protected RecurringItem recurringItem = null;
        /// <summary>
        /// Its Id and ProgramID key the lookup of the latest row already written for this master.
        /// </summary>
        protected ProgramScheduleMasterItem masterScheduleItem = null;
        /// <summary>
        /// Template row built from the master; each written row is a clone of it, and its Start and
        /// End only supply the duration.
        /// </summary>
        protected ScheduleItem ScheduleItem { get; set; }

        internal ProgramExtender(D2Subscription subscriptionIn, RecurringItem item, ProgramScheduleMasterItem masterSchedule)
        {
            subscription = subscriptionIn;
            recurringItem = item;
            masterScheduleItem = masterSchedule;
            // With a null master the template stays null, so NeedsExtending logs an error and
            // returns false and nothing is written.
            if (masterSchedule != null)
            {
                ScheduleItem = new ProgramScheduleItem(masterSchedule);
            }
        }

        /// <summary>
        /// Returns true when no row exists yet for this master and program, when the stored start
        /// is null, or when the latest start date is on or before today plus daysAheadToExtend.
        /// Example: on day 10 with 14 days, the horizon is day 24; a latest row on day 24 gives
        /// true, one on day 25 gives false.
        /// </summary>
        protected bool NeedsExtending(MySqlConnection dbConn, int daysAheadToExtend)
        {
            if (subscription == null || recurringItem == null)
            {
                return false;
            }
            if (ScheduleItem == null)
            {
                /* This should not be hitting */
                ErrorLog.Log(ErrorLogType.Error, string.Format("ProgramExtender:NeedsExtending - ScheduleItem = null"));
                return false;
            }

            DateTime? lastItemDate = null;
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Connection = dbConn;
                if (Globals.Verbose)
                    ErrorLog.Log(ErrorLogType.Trace, string.Format("ProgramExtender:NeedsExtending - SELECT start FROM program_schedule WHERE msid={0} AND programID={1} ORDER BY start DESC LIMIT 1", masterScheduleItem.Id, masterScheduleItem.ProgramID));
                // The null-safe <=> lets a master without a program match its rows whose programID
                // is null; newest start first with LIMIT 1 yields only the latest row.
                cmd.CommandText = "SELECT start FROM program_schedule WHERE msid=@msID AND programID<=>@programID ORDER BY start DESC LIMIT 1";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@msID", masterScheduleItem.Id);
                cmd.Parameters.AddWithValue("@programID", masterScheduleItem.ProgramID);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    // No row leaves lastItemDate null, which counts as needing extension.
                    if (reader != null && reader.HasRows && reader.Read())
                    {
                        lastItemDate = reader.IsDBNull(0) ? (DateTime?)null : reader.GetDateTime(0);
                    }
                }
            }

            if (lastItemDate != null)
            {
                DateTime maxNewDate = DateTime.Now.Date.AddDays(daysAheadToExtend);
                // Only dates are compared, so the time of day is dropped; >= means a latest row
                // falling exactly on the horizon day still triggers extension.
                return DateTime.Compare(maxNewDate, lastItemDate.Value.Date) >= 0;
            }
            else
            {
                // A master that has never been written gets its first batch here.
                return true;
            }
        }

        /// <summary>
        /// Once extension is due, it writes every occurrence in the window starting today, not just
        /// those after the latest stored row; Write's existence check keeps the earlier ones from
        /// being inserted twice.
        /// </summary>
        public void Extend(MySqlConnection dbConn, int daysAheadToExtend)
        {
            if (subscription == null || recurringItem == null)
            {
                return;
            }
            if (NeedsExtending(dbConn, daysAheadToExtend))
            {
                if (ScheduleItem != null)
                {
                    if (Globals.Verbose)
                        ErrorLog.Log(ErrorLogType.Trace, string.Format("ProgramExtender:Extend RecurringType='{0}'", recurringItem.RecurringType.GetAttributeDescription()));

                    // Only daily and weekly rules are expanded; any other frequency reaches
                    // default and writes nothing.
                    switch (recurringItem.Frequency)
                    {
                        case RecurringFrequency.Daily:
                        case RecurringFrequency.Weekly:
                            // A null Rule or a rule without occurrences writes nothing.
                            if (recurringItem.Rule?.HasOccurrences ?? false)
                            {
                                // Read once, so every occurrence is tested against the same
                                // window.
                                DateTime timeNow = DateTime.Now;
                                // The window is inclusive at both ends and compares dates only:
                                // with 14 days it spans 15 calendar days, and an occurrence
                                // earlier today still counts.
                                foreach (DateTime date in recurringItem.Rule.Occurrences.Where(x => x.Date >= timeNow.Date && x.Date <= timeNow.Date.AddDays(daysAheadToExtend)))
                                {
                                    // The clone carries the master's ids, so the template itself
                                    // is never changed.
                                    ScheduleItem clone = ScheduleItem.Clone();
                                    if (clone != null)
                                    {
                                        clone.Start = date;
                                        if (ScheduleItem.End != null)
                                        {
                                            // Example: a template from 20:00 to 21:30 gives 1:30,
                                            // so an occurrence at 20:00 ends at 21:30. If the
                                            // template Start is null the difference is null and
                                            // the clone keeps the template's End.
                                            TimeSpan? duration = ScheduleItem.End - ScheduleItem.Start;
                                            if (duration != null)
                                            {
                                                clone.End = date.Add(duration.Value);
                                            }
                                        }
                                        // Write inserts only when no matching row exists, so
                                        // earlier days in the window are not duplicated.
                                        clone.Write(dbConn);
                                    }
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    ErrorLog.Log(ErrorLogType.Error, "ProgramExtender:Extend", "Invalid ScheduleItem");
                }
            }
        }
    }
}
