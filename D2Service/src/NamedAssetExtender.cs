/*
 * Keeps a recurring named asset schedule filled a set number of days ahead in
 * named_asset_schedule. A template NamedAssetScheduleItem is built from the master in the
 * constructor. Extend calls NeedsExtending to compare the latest stored start with today plus the
 * given days. If that start falls short, Extend writes a clone of the template for each rule
 * occurrence in the window, with its start moved and its length kept. Each write checks for an
 * existing row first, so rerunning over the same window adds nothing.
 */
using System;
using System.Linq;
using BLSoft;
using MySql.Data.MySqlClient;
using RecurringRuleParser;

namespace D2_Service
{
    /// <summary>
    /// Extension class to extend named asset schedules beyond the days that they
    /// are initially being written to the database 
    /// </summary>
    internal class NamedAssetExtender
    {
        #region Properties / Fields

        /// <summary>
        /// Gets or sets the schedule item.
        /// </summary>
        protected ScheduleItem ScheduleItem { get; set; }
        /// <summary>
        /// A null subscription or recurring item makes NeedsExtending return false and Extend
        /// return at once.
        /// </summary>
        protected D2Subscription subscription;
        protected RecurringItem recurringItem;
        protected NamedAssetScheduleMasterItem masterScheduleItem;

        #endregion Properties / Fields
        #region Class Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="NamedAssetExtender"/> class.
        /// </summary>
        /// <param name="subscriptionIn">The subscription in.</param>
        /// <param name="item">The item.</param>
        /// <param name="masterSchedule">The master schedule.</param>
        internal NamedAssetExtender(D2Subscription subscriptionIn, RecurringItem item, NamedAssetScheduleMasterItem masterSchedule)
        {
            subscription = subscriptionIn;
            recurringItem = item;
            masterScheduleItem = masterSchedule;
            // With no master, ScheduleItem stays null, so NeedsExtending logs a warning and
            // returns false.
            if (masterSchedule != null)
                ScheduleItem = new NamedAssetScheduleItem(masterSchedule);
        }

        /// <summary>
        /// Determines if the event needs extending.
        /// </summary>
        /// <param name="dbConn">The database connection.</param>
        /// <param name="daysAheadToExtend">The days ahead to extend.</param>
        /// <returns></returns>
        protected bool NeedsExtending(MySqlConnection dbConn, int daysAheadToExtend)
        {
            if (subscription == null || recurringItem == null)
                return false;

            if (ScheduleItem == null)
            {
                ErrorLog.Log(ErrorLogType.Warning, "NamedAssetExtender:NeedsExtending - ScheduleItem = null");
                return false;
            }

            DateTime? dateLastScheduled = null;
            
            using (MySqlCommand sqlCommand = new MySqlCommand())
            {
                sqlCommand.CommandType = System.Data.CommandType.Text;
                sqlCommand.Connection = dbConn;

                if (Globals.Verbose)
                    ErrorLog.Log(ErrorLogType.Info, $"NamedAssetExtender:NeedsExtending - SELECT start FROM named_asset_schedule WHERE msid={masterScheduleItem.Id} AND namedAssetID={masterScheduleItem.NamedAssetID} ORDER BY start DESC LIMIT 1");
                
                // Reads the latest start for this master and named asset. The <=> comparison is
                // null-safe, so a master without a named asset still matches rows stored with a
                // null one.
                sqlCommand.CommandText = "SELECT start FROM named_asset_schedule WHERE msid=@msID AND namedAssetID<=>@namedAssetID ORDER BY start DESC LIMIT 1";
                sqlCommand.Parameters.Clear();
                sqlCommand.Parameters.AddWithValue("@msID", masterScheduleItem.Id);
                sqlCommand.Parameters.AddWithValue("@namedAssetID", masterScheduleItem.NamedAssetID);
                
                using (MySqlDataReader reader = sqlCommand.ExecuteReader())
                {
                    if (reader != null && reader.HasRows && reader.Read())
                    {
                        dateLastScheduled = !reader.IsDBNull(0) ? reader.GetDateTime(0) : (DateTime?)null;
                    }
                }
            }

            // Nothing stored yet, or a null start, counts as needing extension.
            if (!dateLastScheduled.HasValue)
                return true;

            // Compares dates only. With today the 1st and 14 days, the target is the 15th, so a
            // last start on the 14th gives true and one on the 15th gives false.
            return DateTime.Compare(DateTime.Now.Date.AddDays(daysAheadToExtend), dateLastScheduled.Value.Date) > 0;
        }

        /// <summary>
        /// Extends the event 'N' days to the north and creates corresponding rows in the database schedule
        /// </summary>
        /// <param name="dbConn">The database connection.</param>
        /// <param name="daysAheadToExtend">The days ahead to extend.</param>
        public void Extend(MySqlConnection dbConn, int daysAheadToExtend)
        {
            if (subscription == null || recurringItem == null)
                return;

            if (NeedsExtending(dbConn, daysAheadToExtend))
            {
                if (ScheduleItem != null)
                {
                    if (Globals.Verbose)
                        ErrorLog.Log(ErrorLogType.Info, $"NamedAssetExtender:Extend RecurringType='{recurringItem.RecurringType.GetAttributeDescription()}'");
                    // Rows are written only for weekly, monthly and yearly frequencies; any other
                    // frequency leaves the schedule as it is.
                    switch (recurringItem.Frequency)
                    {
                        case RecurringFrequency.Weekly:
                        case RecurringFrequency.Monthly:
                        case RecurringFrequency.Yearly:
                            if (recurringItem.Rule?.HasOccurrences ?? false)
                            {
                                DateTime timeNow = DateTime.Now;
                                // Takes occurrence dates from today to today plus the given days,
                                // inclusive at both ends and ignoring the time of day.
                                foreach (DateTime occurrence in recurringItem.Rule.Occurrences.Where(x => x.Date >= timeNow.Date && x.Date <= timeNow.Date.AddDays(daysAheadToExtend)))
                                {
                                    // write it
                                    ScheduleItem item = ScheduleItem.Clone();
                                    // Clone copies the channel, named asset, recon key and master
                                    // id from the template, so only the start and end differ per
                                    // occurrence.
                                    if (item != null)
                                    {
                                        item.Start = occurrence;

                                        // The end is the occurrence plus the template's length, so
                                        // a 06:00 to 06:30 template gives an occurrence at 09:00
                                        // an end of 09:30. Without a template start the length is
                                        // null and End is left as the clone has it.
                                        if (ScheduleItem.End != null)
                                        {
                                            TimeSpan? timeSpan = ScheduleItem.End - ScheduleItem.Start;
                                            if (timeSpan != null)
                                                item.End = occurrence + timeSpan.Value;
                                        }
                                        // Write looks for a stored row with the same master,
                                        // channel, start and named asset before inserting.
                                        item.Write(dbConn);
                                    }
                                }
                            }
                            break;
                    }
                }
                else
                {
                    ErrorLog.Log(ErrorLogType.Warning, "NamedAssetExtender:Extend - Invalid ScheduleItem");
                }
            }
        }

        #endregion Class Methods
    }
}
