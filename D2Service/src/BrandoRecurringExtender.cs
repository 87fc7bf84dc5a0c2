/*
 * Adds future schedule rows for a recurring master schedule entry once its latest stored row has
 * been reached. Derived classes must set BrandoScheduleItem before calling Extend. That template's
 * BaseTableName names the schedule table. Extend first asks NeedsExtending, which looks up the
 * newest start already stored for this master entry and resource. If extending is due, each rule
 * occurrence from today up to the requested number of days ahead becomes a clone of the template
 * with shifted start and end times. Each clone is written on its own connection.
 */
using BLSoft;
using RecurringRuleParser;
using System;
using System.Linq;

namespace D2_Service
{
    internal abstract class BrandoRecurringExtender
    {
        protected D2Subscription subscription;
        /// <summary>
        /// Rule whose Occurrences supply the start times of new rows.
        /// </summary>
        protected RecurringItem recurringItem;
        /// <summary>
        /// Supplies the Id, matched as msid, and the ResourceID used to find rows already written.
        /// </summary>
        protected BrandoMasterSchedule masterScheduleItem;
        /// <summary>
        /// Template row. While it is null, NeedsExtending logs a warning and returns false, so
        /// Extend writes nothing.
        /// </summary>
        protected BrandoSchedule BrandoScheduleItem { get; set; }

        internal BrandoRecurringExtender(D2Subscription subscriptionIn, RecurringItem recurItem, BrandoMasterSchedule masterSchedule)
        {
            this.subscription = subscriptionIn;
            this.recurringItem = recurItem;
            this.masterScheduleItem = masterSchedule;
        }


        /// <summary>
        /// Returns true when no row exists yet, or when today's date is on or after the date of the
        /// newest stored start. For a newest start on the 10th it is false on the 9th and true from
        /// the 10th on. Time of day is ignored because both sides use Date.
        /// </summary>
        protected bool NeedsExtending()
        {
            if ((subscription == null) || (recurringItem == null)) return false;

            if (BrandoScheduleItem == null)
            {
                ErrorLog.Log(ErrorLogType.Warning, "BRExtendRecurrence:NeedsExtending - BrandoScheduleItem = null");
                return false;
            }

            if (string.IsNullOrEmpty(BrandoScheduleItem.BaseTableName))
            {
                ErrorLog.Log(ErrorLogType.Warning, "BRExtendRecurrence:NeedsExtending - Invalid BrandoScheduleItem.BaseTableName");
                return false;
            }


            // Stays null when there is no connection, no row, or a null start. Each of those leads
            // to a true result below.
            DateTime? newestDate = null;
            using (var connection = QuickDataHelper.GetDBConnection(subscription.GetSubscriptionConnection.ConnectionString))
            {
                if (connection != null)
                {
                    connection.Open();

                    using (var cmd = new MySql.Data.MySqlClient.MySqlCommand())
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.Connection = connection;

                        if (Globals.Verbose)
                        {
                            ErrorLog.Log(ErrorLogType.Verbose, string.Format("BRExtendRecurrence:NeedsExtending - SELECT start FROM {0}_schedule WHERE msid={1} AND {0}ID={2} ORDER BY start DESC LIMIT 1", BrandoScheduleItem.BaseTableName, this.masterScheduleItem.Id, this.masterScheduleItem.ResourceID));
                        }

                        // The table and key column come from BaseTableName. For example, "bug"
                        // queries bug_schedule filtered on bugID.
                        cmd.CommandText = string.Format("SELECT start FROM {0}_schedule WHERE msid=@msID AND {0}ID=@resourceID ORDER BY start DESC LIMIT 1", BrandoScheduleItem.BaseTableName);
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@msID", this.masterScheduleItem.Id);
                        cmd.Parameters.AddWithValue("@resourceID", this.masterScheduleItem.ResourceID);

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader != null)
                            {
                                if (reader.HasRows && reader.Read())
                                {
                                    if (!reader.IsDBNull(0))
                                        newestDate = reader.GetDateTime(0);
                                }
                            }
                        }
                    }
                }
                if (newestDate.HasValue)
                {
                    return DateTime.Compare(DateTime.Now.Date, newestDate.Value.Date) >= 0;
                }
                else
                    return true;
            }
        }


        /// <summary>
        /// Does nothing unless a subscription and a recurring item were given and NeedsExtending
        /// returns true.
        /// </summary>
        public void Extend(int daysAheadToExtend)
        {
            if ((subscription == null) || (recurringItem == null)) return;

            if (NeedsExtending())
            {
                if (BrandoScheduleItem != null)
                {
                    if (Globals.Verbose)
                    {
                        ErrorLog.Log(ErrorLogType.Verbose, string.Format("BRExtendRecurrence:Extend RecurringType='{0}'", recurringItem.RecurringType.GetAttributeDescription()));
                    }
                    // Only Daily, Weekly and Monthly rules are extended. Any other recurring
                    // frequency falls through and writes nothing.
                    switch (recurringItem.Frequency)
                    {
                        case RecurringFrequency.Daily:
                        case RecurringFrequency.Weekly:
                        case RecurringFrequency.Monthly:
                            if (recurringItem.Rule?.HasOccurrences ?? false)
                            {
                                var timeNow = DateTime.Now;
                                // The window is inclusive at both ends and compares dates only.
                                // With daysAheadToExtend 7, occurrences from today through seven
                                // days later are written: eight calendar days. An occurrence
                                // earlier today still matches.
                                foreach (var occurrence in recurringItem.Rule.Occurrences.Where(x => x.Date >= timeNow.Date && x.Date <= timeNow.Date.AddDays(daysAheadToExtend)))
                                {
                                    // Each occurrence gets its own clone of the template. A null
                                    // clone is skipped.
                                    var newItem = BrandoScheduleItem.Clone();
                                    if (newItem != null)
                                    {
                                        // A new connection is opened and disposed for every
                                        // occurrence written.
                                        using (var connection = QuickDataHelper.GetDBConnection(subscription.GetSubscriptionConnection.ConnectionString))
                                        {
                                            if (connection != null)
                                            {
                                                connection.Open();

                                                newItem.Start = occurrence;
                                                if (BrandoScheduleItem.End.HasValue)
                                                {
                                                    // The template's duration carries over. A 09:00 to
                                                    // 10:30 template gives an occurrence at 14:00 an end
                                                    // of 15:30. Without a template End, the clone's End
                                                    // is left as Clone produced it.
                                                    TimeSpan? schedtimeduration = BrandoScheduleItem.End - BrandoScheduleItem.Start;

                                                    if (schedtimeduration.HasValue)
                                                    {
                                                        newItem.End = occurrence.Add(schedtimeduration.Value);
                                                    }
                                                }
                                                    

                                                newItem.Write(connection);
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }
                else
                {
                    ErrorLog.Log(ErrorLogType.Warning, "BRExtendRecurrence:Extend - Invalid BrandoScheduleItem");
                }
            }
        }
        
    }

}
