/*
 * Writes further occurrences of a recurring event into event_schedule so the event stays filled a
 * set number of days ahead. The constructor turns the master item into a template
 * EventScheduleItem. Extend first asks NeedsExtending whether the latest stored start falls short
 * of today plus the given days. If it does, Extend clones the template for each rule occurrence in
 * that window, shifts its times and writes it, and writing skips any occurrence already stored for
 * the same master and start.
 */
using System;
using System.Linq;
using BLSoft;
using MySql.Data.MySqlClient;
using RecurringRuleParser;

namespace D2_Service
{
    /// <summary>
    /// Extension class to extend event schedules beyond the days that they
    /// are initially being written to the database 
    /// </summary>
    internal class EventExtender
    {
        #region Properties / Fields

        /// <summary>
        /// Gets or sets the schedule item.
        /// </summary>
        /// <value>The schedule item.</value>
        protected ScheduleItem ScheduleItem { get; set; }
        /// <summary>
        /// The subscription is only checked for null; a null subscription or recurring item makes
        /// both methods do nothing.
        /// </summary>
        protected D2Subscription subscription;
        protected RecurringItem recurringItem;
        protected EventScheduleMasterItem masterScheduleItem;

        #endregion Properties / Fields
        #region Class Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="EventExtender"/> class.
        /// </summary>
        /// <param name="subscriptionIn">The subscription in.</param>
        /// <param name="item">The item.</param>
        /// <param name="masterSchedule">The master schedule.</param>
        internal EventExtender(D2Subscription subscriptionIn, RecurringItem item, EventScheduleMasterItem masterSchedule)
        {
            subscription = subscriptionIn;
            recurringItem = item;
            masterScheduleItem = masterSchedule;
            // Without a master, ScheduleItem stays null, so NeedsExtending logs a warning and
            // returns false and nothing is written.
            if (masterSchedule != null)
                ScheduleItem = new EventScheduleItem(masterSchedule);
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
                ErrorLog.Log(ErrorLogType.Warning, "EventExtender:NeedsExtending", "ScheduleItem = null");
                return false;
            }

            DateTime? dateLastScheduled = null;
            
            using (MySqlCommand sqlCommand = new MySqlCommand())
            {
                sqlCommand.CommandType = System.Data.CommandType.Text;
                sqlCommand.Connection = dbConn;

                if (Globals.Verbose)
                    ErrorLog.Log(ErrorLogType.Info, $"EventExtender:NeedsExtending - SELECT start FROM event_schedule WHERE msid={masterScheduleItem.Id} ORDER BY start DESC LIMIT 1");
                
                // Reads only the latest start stored for this master, which is the last occurrence
                // written so far.
                sqlCommand.CommandText = "SELECT start FROM event_schedule WHERE msid=@msID ORDER BY start DESC LIMIT 1";
                sqlCommand.Parameters.Clear();
                sqlCommand.Parameters.AddWithValue("@msID", masterScheduleItem.Id);
                
                using (MySqlDataReader reader = sqlCommand.ExecuteReader())
                {
                    if (reader != null && reader.HasRows && reader.Read())
                    {
                        dateLastScheduled = !reader.IsDBNull(0) ? reader.GetDateTime(0) : (DateTime?)null;
                    }
                }
            }

            // No stored row, or a null start, means nothing has been written yet, so the event
            // needs extending.
            if (!dateLastScheduled.HasValue)
                return true;

            // Compares by date only and returns true when today plus the given days is later than
            // the last stored start. With today the 10th and 7 days, the target is the 17th: a
            // last start on the 15th returns true, and one on the 17th or later returns false.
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
                        ErrorLog.Log(ErrorLogType.Info, $"EventExtender:Extend RecurringType='{recurringItem.RecurringType.GetAttributeDescription()}'");
                    // Only weekly, monthly and yearly rules produce rows; any other frequency
                    // writes nothing.
                    switch (recurringItem.Frequency)
                    {
                        case RecurringFrequency.Weekly:
                        case RecurringFrequency.Monthly:
                        case RecurringFrequency.Yearly:
                            if (recurringItem.Rule?.HasOccurrences ?? false)
                            {
                                DateTime timeNow = DateTime.Now;
                                // Keeps occurrences dated from today through today plus the given
                                // days, inclusive at both ends; the time of day is ignored, so an
                                // earlier occurrence today is still taken.
                                foreach (DateTime occurrence in recurringItem.Rule.Occurrences.Where(x => x.Date >= timeNow.Date && x.Date <= timeNow.Date.AddDays(daysAheadToExtend)))
                                {
                                    // write it
                                    EventScheduleItem item = ScheduleItem.Clone() as EventScheduleItem;
                                    // The template is built as an EventScheduleItem and its Clone
                                    // returns one, so the cast yields a copy that carries MsID and
                                    // OnAirStart over.
                                    if (item != null)
                                    {
                                        // The on-air start keeps the template's offset from the
                                        // start. With a start of 20:00 and an on-air start of
                                        // 19:55, the offset is minus five minutes, so an
                                        // occurrence at 20:00 on a later day gets 19:55 that day.
                                        // If either value is null, the copied on-air start stays
                                        // as it is.
                                        TimeSpan? offset = null;

                                        if (item.Start != null)
                                        {
                                            if (item.OnAirStart != null)
                                            {
                                                if (item.OnAirStart != null)
                                                    offset = item.OnAirStart - item.Start;
                                            }
                                        }

                                        item.Start = occurrence;
                                        if (offset != null)
                                            item.OnAirStart = item.Start + offset;

                                        // The end keeps the template's length, so a 20:00 to 21:30
                                        // template gives an occurrence at 18:00 an end of 19:30.
                                        // With no template start the length is null and item.End
                                        // is left unchanged.
                                        if (ScheduleItem.End != null)
                                        {
                                            TimeSpan? timeSpan = ScheduleItem.End - ScheduleItem.Start;
                                            if (timeSpan != null)
                                                item.End = occurrence + timeSpan.Value;
                                        }
                                        item.Write(dbConn);
                                    }
                                }
                            }
                            break;
                    }
                }
                else
                {
                    ErrorLog.Log(ErrorLogType.Warning, "EventExtender:Extend - Invalid ScheduleItem");
                }
            }
        }

        #endregion Class Methods
    }
}
