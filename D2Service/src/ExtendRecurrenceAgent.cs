/*
 * Extends recurring schedules kept in MySQL master tables for one subscription, and runs as a
 * scheduled event. RunEvent reads two preferences: how many days ahead to extend and how many days
 * of past schedule to keep. It then opens one connection and, depending on the Flow version, runs
 * up to four passes over program, named asset, sponsor spot and event master rows. Each pass loads
 * the rows whose recurrenceRule is not NULL into a list, closes the reader, and parses each rule
 * with RecurringItem. When parsing yields different rule text, the row is rewritten before a
 * type-specific extender works on the same connection. BrandoMasterSchedule is a separate data
 * holder whose Duration is derived from its start and end.
 */
using System.Text;
using System.Xml.Serialization;
using System;
using System.Collections.Generic;
using System.Data;
using System.ServiceModel;
using System.ServiceModel.Description;
using MySql.Data.MySqlClient;
using BLSoft;
using RecurringRuleParser;

namespace D2_Service
{
    /// <summary>
    /// A D2ScheduledEvent whose timing comes from NextRunTime and whose work is RunEvent. The three
    /// Version fields below decide which schedule kinds are processed for the subscription's
    /// FlowVersion.
    /// </summary>
    class ExtendRecurrenceAgent : D2ScheduledEvent
    {
        #region Fields

        // minimum version of Flow that supports branding
        readonly System.Version brandingVersion = new Version(10, 4, 4, 3);

        // minimum version of Flow that supports sponsor spotting
        readonly System.Version sponsorSpotVersion = new Version(12, 4, 3, 3);

        // minimum version of Flow that supports recurring events
        readonly System.Version recurringEventVersion = new Version(14, 12, 2, 4);



        #endregion

        #region Constructor

        /// <summary>
        /// Passes the subscription and the display name "Recurring Schedule Extender" to the base
        /// event. No state of its own is set up here.
        /// </summary>
        internal ExtendRecurrenceAgent(D2Subscription SubscriptionIn) : base(SubscriptionIn, "Recurring Schedule Extender") { }

        #endregion

        #region Public Properties

        // Compute the next time to run this event
        internal override DateTime NextRunTime
        {
            // A first run happens at once. Later runs are timed from the last run through the
            // time-of-day preference, with the last run time as the base.
            get
            {
                // With no LastRunTime the event has never run, so returning DateTime.Now makes it
                // due immediately.
                if (!(LastRunTime.HasValue))
                    return DateTime.Now;

                // get the value for ExtendRecurrenceTimeOfDay, if missing use 2AM
                return GetTimeOfDayPreference(LastRunTime.Value, "ExtendRecurrenceTimeOfDay", "02:00:00");
                
            }
        }

        #endregion

        #region Method RunEvent
        // Main processng of the agent
        internal override void RunEvent()
        {
            // IsRunning brackets the whole run. The catch below takes every exception, so the
            // reset at the end is reached after both success and failure.
            IsRunning = true;

            try
            {
                // A preference of 0 or below, for example -5, falls back to 30 days, so Parse and
                // the extenders get a positive horizon.
                int daysToExtend = GetIntPreference("ExtendRecurrenceDays", 30);
                if (daysToExtend < 1)
                    daysToExtend = 30;

                // Unlike daysToExtend, this value is not range-checked, so a 0 or negative
                // preference reaches each Parse call as it is.
                int keepPrevScheduleDays = GetIntPreference("PreviousScheduleDays", 7);

                if (FlowVersion >= brandingVersion)
                {
                    // use the branding connection
                    using (MySqlConnection dbConn = QuickDataHelper.GetDBConnection(EventSubscription.GetSubscriptionConnection.ConnectionString))
                    {
                        // When no connection comes back, all four passes are skipped but the
                        // status call below is still made.
                        if (dbConn != null)
                        {
                            // The passes run in this fixed order on one open connection. Each pass
                            // finishes all of its reads before it issues any writes.
                            dbConn.Open();

                            // extend all recurring program slots that need it
                            ExtendProgramSchedules(dbConn, daysToExtend, keepPrevScheduleDays);

                            // extend all recurring named asset slots that need it
                            ExtendNamedAssetSchedules(dbConn, daysToExtend, keepPrevScheduleDays);

                            // Do we support Sponsor Spot Scheduling
                            if (FlowVersion >= sponsorSpotVersion)
                                ExtendSpotSchedules(dbConn, daysToExtend, keepPrevScheduleDays);

                            // Do we support recurring event Scheduling
                            if (FlowVersion >= recurringEventVersion)
                                ExtendEventSchedules(dbConn, daysToExtend, keepPrevScheduleDays);
                        }

                        // The success status goes through the same connection inside the using
                        // block, so it is written before the connection is disposed. It is reached
                        // only if no pass threw.
                        UpdateEventStatus(dbConn, "Extended Recurring Schedules", SupportedStatus.G);
                    }
                }
                else
                {
                    // use the legacy connection
                    UpdateEventStatus("Extended Recurring Schedules", SupportedStatus.G);
                }
            }
            catch (Exception ex)
            {
                // Any exception not caught inside a pass ends the run here and is reported instead
                // of the success status, for example a failed Open or a SELECT that cannot
                // execute. Passes still to come are then skipped.
                UpdateEventErrorStatus(ex);
            }

            IsRunning = false;
        }
        #endregion

        #region Method ExtendProgramSchedules
        /// <summary>
        /// Handles program_schedule_master. Rows with a recurrence rule are loaded and their rules
        /// re-parsed. A rule whose text changes is written back together with a new start and end.
        /// ProgramExtender then extends each parsed rule by daysToExtend.
        /// </summary>
        private void ExtendProgramSchedules(MySqlConnection dbConn, int daysToExtend, int keepPrevScheduleDays)
        {
            // One command serves the SELECT and each later UPDATE. Its text and parameters are
            // swapped for each use.
            using (MySqlCommand cmd = new MySqlCommand())
            {
                // Rows are buffered in this list so the reader can be closed before the same
                // connection runs the UPDATEs and the extender work. A MySqlConnection allows only
                // one open data reader at a time.
                List<ProgramScheduleMasterItem> rules = new List<ProgramScheduleMasterItem>();

                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Connection = dbConn;
                cmd.CommandText = @"SELECT id, channelID, programID, start, end, episodeID, ratingID, isLive, recurrenceRule, houseId FROM program_schedule_master WHERE recurrenceRule IS NOT NULL";

                using (MySqlDataReader rdr = cmd.ExecuteReader())
                {
                    // With no matching rows the list stays empty, so no updates are made and no
                    // extender runs.
                    if (rdr != null && rdr.HasRows)
                    {
                        int i;
                        while (rdr.Read())
                        {
                            try
                            {
                                // i is reset for each row and pre-incremented before each
                                // IsDBNull. The initializer is evaluated left to right, so the
                                // columns read are 0 to 9 in SELECT order. A new column must be
                                // added at the same position in both the SELECT and this
                                // initializer. The id is read without a null check.
                                i = 0;
                                ProgramScheduleMasterItem item = new ProgramScheduleMasterItem()
                                {
                                    Id = rdr.GetInt32(i),
                                    ChannelID = rdr.IsDBNull(++i) ? (UInt32?)null : rdr.GetUInt32(i),
                                    ProgramID = rdr.IsDBNull(++i) ? (UInt32?)null : rdr.GetUInt32(i),
                                    StartTime = rdr.IsDBNull(++i) ? (DateTime?)null : rdr.GetDateTime(i),
                                    EndTime = rdr.IsDBNull(++i) ? (DateTime?)null : rdr.GetDateTime(i),
                                    EpisodeID = rdr.IsDBNull(++i) ? (UInt32?)null : rdr.GetUInt32(i),
                                    RatingID = rdr.IsDBNull(++i) ? (UInt32?)null : rdr.GetUInt32(i),
                                    IsLive = rdr.IsDBNull(++i) ? 0 : rdr.GetInt32(i),
                                    RecurrenceRule = rdr.IsDBNull(++i) ? null : rdr.GetString(i),
                                    HouseID = rdr.IsDBNull(++i) ? null : rdr.GetString(i),
                                };
                                if (item != null)
                                    rules.Add(item);
                            }
                            catch (Exception ex)
                            {
                                // A row that fails to convert is logged and left out of the list.
                                // The remaining rows are still read.
                                ErrorLog.Log(ErrorLogType.ERROR, EventSubscription.FlowUrl, "ExtendRecurrenceAgent - Read ProgramSchedule Error " + ex.Message);
                            }
                        }
                    }
                }

                // now loop thru the loaded achedules and extend out as needed.
                foreach (var item in rules)
                {
                    // NULL rules are already excluded by the WHERE clause. This check also drops
                    // rules stored as an empty string.
                    if (!string.IsNullOrEmpty(item.RecurrenceRule))
                    {
                        RecurringItem rItem = new RecurringItem(item.RecurrenceRule);
                        if (rItem != null)
                        {
                            // This log only appears with Verbose set. CRLFs are removed from the
                            // rule so each entry stays on one line.
                            if (Globals.Verbose)
                                ErrorLog.Log(ErrorLogType.DEBUG, $"RecurringItem.Parse - Rule ID='{item.Id}' Type='{rItem.RecurringType.GetAttributeDescription()} Rule={item.RecurrenceRule.Replace("\r\n", String.Empty)}");

                            // Parse receives both the forward horizon and the days of past
                            // schedule to keep. A rule is treated as unusable if Parse fails or if
                            // it yields RecurringType.None.
                            if (!rItem.Parse(daysToExtend, keepPrevScheduleDays) || rItem.RecurringType == RecurringType.None)
                            {
                                ErrorLog.Log(ErrorLogType.WARN, $"ExtendProgramSchedule - Unable to Parse Rule");
                                // Only this row is skipped: it is not updated and no extender runs
                                // for it.
                                continue;
                            }

                            // String.Equals is ordinal, so any change Parse makes to the text,
                            // even in case or whitespace, causes the rule, start and end to be
                            // rewritten.
                            if (!item.RecurrenceRule.Equals(rItem.RuleString))
                            {
                                // endTime keeps the item's length: it is the parsed start plus the
                                // item's Duration. For example, a parsed start of 10:30 with a
                                // one-hour Duration gives 11:30. If either value is missing,
                                // endTime stays null and is bound as it is.
                                DateTime? endTime = null;

                                // did the time for the rule change? if so we need to update endTime as well...
                                if (item.Duration.HasValue && rItem.StartTime.HasValue)
                                    endTime = rItem.StartTime.Value.Add(item.Duration.Value);

                                // is there a change?
                                try
                                {
                                    // This entry is logged at DEBUG even when Verbose is off.
                                    // CRLFs are stripped from both rules, so only the separators
                                    // in the message break lines.
                                    ErrorLog.Log(ErrorLogType.DEBUG, EventSubscription.FlowUrl, $"UPDATE program_schedule_master id='{item.Id}' start='{rItem.StartTime}' end='{endTime}' \r\nOld Rule={item.RecurrenceRule.Replace("\r\n", String.Empty)}\r\nNew Rule={rItem.RuleString.Replace("\r\n", String.Empty)} ");
                                    
                                    cmd.CommandText = "UPDATE program_schedule_master SET recurrenceRule=@rule, start=@start, end=@end WHERE id=@id";
                                    
                                    // Clear is needed because the same command is reused for each
                                    // changed row; otherwise the same parameter names would be
                                    // added again.
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.AddWithValue("@start", rItem.StartTime);
                                    cmd.Parameters.AddWithValue("@end", endTime);
                                    cmd.Parameters.AddWithValue("@rule", rItem.RuleString);
                                    cmd.Parameters.AddWithValue("@id", item.Id);

                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    // A failed update is only logged. The row keeps its old rule,
                                    // start and end, and processing continues with the extender
                                    // below.
                                    ErrorLog.Log(ErrorLogType.ERROR, "ExtendRecurrenceAgent - Error Updating program_schedule : " + ex.Message);
                                }
                            }
                            // The extender runs for each rule that parsed, whether or not the row
                            // was rewritten or the update failed. It receives the parsed rItem and
                            // the item as it was loaded, with its original start and end, not the
                            // values just written.
                            ProgramExtender pe = new ProgramExtender(EventSubscription, rItem, item);
                            if (pe != null)
                                pe.Extend(dbConn, daysToExtend);
                        }
                    }
                }
            }
        }
        #endregion

        #region Method ExtendNamedAssetSchedules
        /// <summary>
        /// Repeats the program pass for named_asset_schedule_master: load, parse, optional rewrite
        /// of rule, start and end, then NamedAssetExtender. Its errors are logged the same way and
        /// do not stop the remaining rows.
        /// </summary>
        private void ExtendNamedAssetSchedules(MySqlConnection dbConn, int daysToExtend, int keepPrevScheduleDays)
        {
            using (MySqlCommand cmd = new MySqlCommand())
            {
                List<NamedAssetScheduleMasterItem> rules = new List<NamedAssetScheduleMasterItem>();

                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Connection = dbConn;
                // reconKey is loaded with the rest of the row so the item handed to
                // NamedAssetExtender carries it.
                cmd.CommandText = @"SELECT id, channelID, namedAssetID, start, end, reconKey, recurrenceRule FROM named_asset_schedule_master WHERE recurrenceRule IS NOT NULL";

                using (MySqlDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr != null && rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            try
                            {
                                // Columns are read by fixed index 0 to 6 to match the SELECT
                                // order. A column added to the query must shift these indexes too.
                                NamedAssetScheduleMasterItem item = new NamedAssetScheduleMasterItem()
                                {
                                    Id = rdr.GetInt32(0),
                                    ChannelID = rdr.IsDBNull(1) ? (UInt32?)null : rdr.GetUInt32(1),
                                    NamedAssetID = rdr.IsDBNull(2) ? (UInt32?)null : rdr.GetUInt32(2),
                                    StartTime = rdr.IsDBNull(3) ? (DateTime?)null : rdr.GetDateTime(3),
                                    EndTime = rdr.IsDBNull(4) ? (DateTime?)null : rdr.GetDateTime(4),
                                    ReconKey = rdr.IsDBNull(5) ? null : rdr.GetString(5),
                                    RecurrenceRule = rdr.IsDBNull(6) ? null : rdr.GetString(6),
                                };
                                if (item != null)
                                    rules.Add(item);
                            }
                            catch (Exception ex)
                            {
                                // A row that fails to convert is logged and skipped, and the loop
                                // moves on to the next row.
                                ErrorLog.Log(ErrorLogType.ERROR, EventSubscription.FlowUrl, "ExtendRecurrenceAgent - Read Named Asset Schedule Error " + ex.Message);
                            }
                        }
                    }
                }

                // now loop thru the loaded achedules and extend out as needed.
                foreach (var item in rules)
                {
                    if (!string.IsNullOrEmpty(item.RecurrenceRule))
                    {
                        RecurringItem rItem = new RecurringItem(item.RecurrenceRule);
                        if (rItem != null)
                        {
                            if (Globals.Verbose)
                                ErrorLog.Log(ErrorLogType.DEBUG, $"RecurringItem.Parse - Rule ID='{item.Id}' Type='{rItem.RecurringType.GetAttributeDescription()} Rule={item.RecurrenceRule.Replace("\r\n", String.Empty)}");

                            // As in the program pass, a failed Parse or a None type skips both the
                            // rewrite and the extension for this row.
                            if (!rItem.Parse(daysToExtend, keepPrevScheduleDays) || rItem.RecurringType == RecurringType.None)
                            {
                                ErrorLog.Log(ErrorLogType.WARN, $"ExtendNamedAssetSchedule - Unable to Parse Rule");
                                continue;
                            }

                            // The rewrite happens only when the parsed rule text differs from the
                            // stored text. An unchanged rule goes straight to the extender.
                            if (!item.RecurrenceRule.Equals(rItem.RuleString))
                            {
                                DateTime? endTime = null;

                                // did the time for the rule change? if so we need to update endTime as well...
                                if (item.Duration.HasValue && rItem.StartTime.HasValue)
                                    endTime = rItem.StartTime.Value.Add(item.Duration.Value);

                                // is there a change?
                                try
                                {
                                    ErrorLog.Log(ErrorLogType.DEBUG, EventSubscription.FlowUrl, $"UPDATE named_asset_schedule_master id='{item.Id}' start='{rItem.StartTime}' end='{endTime}' \r\nOld Rule={item.RecurrenceRule.Replace("\r\n", String.Empty)}\r\nNew Rule={rItem.RuleString.Replace("\r\n", String.Empty)} ");

                                    // The UPDATE is keyed on the row id alone, and only the rule,
                                    // start and end columns change. Channel, asset and reconKey
                                    // stay as stored.
                                    cmd.CommandText = "UPDATE named_asset_schedule_master SET recurrenceRule=@rule, start=@start, end=@end WHERE id=@id";
                                    
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.AddWithValue("@start", rItem.StartTime);
                                    cmd.Parameters.AddWithValue("@end", endTime);
                                    cmd.Parameters.AddWithValue("@rule", rItem.RuleString);
                                    cmd.Parameters.AddWithValue("@id", item.Id);

                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    // Update failures are logged without the subscription URL. The
                                    // extender below still runs with the parsed rule.
                                    ErrorLog.Log(ErrorLogType.ERROR, "ExtendRecurrenceAgent - Error Updating named_asset_schedule : " + ex.Message);
                                }
                            }
                            // NamedAssetExtender is given the parsed rule and the item as it was
                            // loaded, and extends on the same connection by daysToExtend.
                            NamedAssetExtender ae = new NamedAssetExtender(EventSubscription, rItem, item);
                            if (ae != null)
                                ae.Extend(dbConn, daysToExtend);
                        }
                    }
                }
            }
        }
        #endregion

        #region Method ExtendSpotSchedules
        private void ExtendSpotSchedules(MySqlConnection dbConn, int daysToExtend, int keepPrevScheduleDays)
        {
            using (MySqlCommand cmd = new MySqlCommand())
            {
                List<SponsorSpotScheduleMasterItem> rules = new List<SponsorSpotScheduleMasterItem>();

                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Connection = dbConn;
                // Spot rows carry no channel. They are identified by spot and sponsor ids along
                // with start, end and rule.
                cmd.CommandText = @"SELECT id, spotID, sponsorID, start, end, recurrenceRule FROM sponsor_spot_schedule_master WHERE recurrenceRule IS NOT NULL";

                using (MySqlDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr != null && rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            try
                            {
                                // Columns are read by fixed index 0 to 5 in SELECT order, with
                                // nullable ids and times kept as null.
                                SponsorSpotScheduleMasterItem item = new SponsorSpotScheduleMasterItem()
                                {
                                    Id = rdr.GetInt32(0),
                                    SpotID = rdr.IsDBNull(1) ? (UInt32?)null : rdr.GetUInt32(1),
                                    SponsorID = rdr.IsDBNull(2) ? (UInt32?)null : rdr.GetUInt32(2),
                                    StartTime = rdr.IsDBNull(3) ? (DateTime?)null : rdr.GetDateTime(3),
                                    EndTime = rdr.IsDBNull(4) ? (DateTime?)null : rdr.GetDateTime(4),
                                    RecurrenceRule = rdr.IsDBNull(5) ? null : rdr.GetString(5),
                                };
                                if (item != null)
                                    rules.Add(item);
                            }
                            catch (Exception ex)
                            {
                                ErrorLog.Log(ErrorLogType.ERROR, EventSubscription.FlowUrl, "ExtendRecurrenceAgent - Read Sponsor Spot Schedule Error : " + ex.Message);
                            }
                        }
                    }
                }

                // now loop thru the loaded achedules and extend out as needed.
                foreach (var item in rules)
                {
                    if (!string.IsNullOrEmpty(item.RecurrenceRule))
                    {
                        RecurringItem rItem = new RecurringItem(item.RecurrenceRule);
                        if (rItem != null)
                        {
                            // Unlike the program and named asset passes, this verbose log passes a
                            // source label, "ExtendSpotSchedules", ahead of the message.
                            if (Globals.Verbose)
                                ErrorLog.Log(ErrorLogType.DEBUG, "ExtendSpotSchedules", $"RecurringItem.Parse - Rule ID='{item.Id}' Type='{rItem.RecurringType.GetAttributeDescription()} Rule={item.RecurrenceRule.Replace("\r\n", String.Empty)}");

                            // Each rule is parsed with the same horizon and keep-days values as
                            // the other passes, so all schedule kinds are extended over the same
                            // window.
                            if (!rItem.Parse(daysToExtend, keepPrevScheduleDays) || rItem.RecurringType == RecurringType.None)
                            {
                                ErrorLog.Log(ErrorLogType.WARN, $"ExtendSpotSchedules - Unable to Parse Rule");
                                continue;
                            }

                            if (!item.RecurrenceRule.Equals(rItem.RuleString))
                            {
                                DateTime? endTime = null;

                                // did the time for the rule change? if so we need to update endTime as well...
                                if (item.Duration.HasValue && rItem.StartTime.HasValue)
                                    endTime = rItem.StartTime.Value.Add(item.Duration.Value);

                                // is there a change?
                                try
                                {
                                    ErrorLog.Log(ErrorLogType.DEBUG, EventSubscription.FlowUrl, $"UPDATE sponsor_spot_schedule_master id='{item.Id}' start='{rItem.StartTime}' end='{endTime}' \r\nOld Rule={item.RecurrenceRule.Replace("\r\n", String.Empty)}\r\nNew Rule={rItem.RuleString.Replace("\r\n", String.Empty)} ");

                                    // The UPDATE is keyed on the row id, and only the rule, start
                                    // and end are replaced.
                                    cmd.CommandText = "UPDATE sponsor_spot_schedule_master SET recurrenceRule=@rule, start=@start, end=@end WHERE id=@id";
                                    
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.AddWithValue("@start", rItem.StartTime);
                                    cmd.Parameters.AddWithValue("@end", endTime);
                                    cmd.Parameters.AddWithValue("@rule", rItem.RuleString);
                                    cmd.Parameters.AddWithValue("@id", item.Id);

                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    // Failure is logged with a source label and the loop
                                    // continues. The extender still runs for this row.
                                    ErrorLog.Log(ErrorLogType.ERROR, "ExtendRecurrenceAgent:ExtendSpotSchedules", "Error Updating sponsor_spot_schedule : " + ex.Message);
                                }
                            }
                            // SponsorSpotExtender works on the same connection, with the parsed
                            // rule and the row as it was loaded.
                            SponsorSpotExtender spe = new SponsorSpotExtender(EventSubscription, rItem, item);
                            if (spe != null)
                                spe.Extend(dbConn, daysToExtend);
                        }
                    }
                }
            }
        }
        #endregion

        #region Method ExtendEventSchedules
        private void ExtendEventSchedules(MySqlConnection dbConn, int daysToExtend, int keepPrevScheduleDays)
        {
            using (MySqlCommand cmd = new MySqlCommand())
            {
                List<EventScheduleMasterItem> rules = new List<EventScheduleMasterItem>();

                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Connection = dbConn;
                // onAirStart is loaded so it can be moved along with start when a rule is
                // rewritten.
                cmd.CommandText = @"SELECT ID, start, end, recurrenceRule, onAirStart FROM event WHERE recurrenceRule IS NOT NULL";

                using (MySqlDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr != null && rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            try
                            {
                                // Columns are read by fixed index 0 to 4 in SELECT order, so
                                // onAirStart is the last value taken from each row.
                                EventScheduleMasterItem item = new EventScheduleMasterItem()
                                {
                                    Id = rdr.GetInt32(0),
                                    StartTime = rdr.IsDBNull(1) ? (DateTime?)null : rdr.GetDateTime(1),
                                    EndTime = rdr.IsDBNull(2) ? (DateTime?)null : rdr.GetDateTime(2),
                                    RecurrenceRule = rdr.IsDBNull(3) ? null : rdr.GetString(3),
                                    OnAirStartTime = rdr.IsDBNull(4) ? (DateTime?)null : rdr.GetDateTime(4),
                                };
                                if (item != null)
                                    rules.Add(item);
                            }
                            catch (Exception ex)
                            {
                                ErrorLog.Log(ErrorLogType.ERROR, EventSubscription.FlowUrl, "ExtendRecurrenceAgent - Read Event Schedule Error : " + ex.Message);
                            }
                        }
                    }
                }

                // now loop thru the loaded achedules and extend out as needed.
                foreach (var item in rules)
                {
                    if (!string.IsNullOrEmpty(item.RecurrenceRule))
                    {
                        RecurringItem rItem = new RecurringItem(item.RecurrenceRule);
                        if (rItem != null)
                        {
                            if (Globals.Verbose)
                                ErrorLog.Log(ErrorLogType.DEBUG, "ExtendEventSchedules", $"RecurringItem.Parse - Rule ID='{item.Id}' Type='{rItem.RecurringType.GetAttributeDescription()} Rule={item.RecurrenceRule.Replace("\r\n", String.Empty)}");

                            // A failed Parse or a None type skips this event row entirely. Nothing
                            // is written and no extension is made for it.
                            if (!rItem.Parse(daysToExtend, keepPrevScheduleDays) || rItem.RecurringType == RecurringType.None)
                            {
                                ErrorLog.Log(ErrorLogType.WARN, $"ExtendEventSchedules - Unable to Parse Rule");
                                continue;
                            }

                            if (!item.RecurrenceRule.Equals(rItem.RuleString))
                            {
                                DateTime? endTime = null;

                                // did the time for the rule change? if so we need to update endTime as well...
                                if (item.Duration.HasValue && rItem.StartTime.HasValue)
                                    endTime = rItem.StartTime.Value.Add(item.Duration.Value);

                                // is there a change?
                                try
                                {
                                    ErrorLog.Log(ErrorLogType.DEBUG, EventSubscription.FlowUrl, $"UPDATE event id='{item.Id}' start='{rItem.StartTime}' end='{endTime}' \r\nOld Rule={item.RecurrenceRule.Replace("\r\n", String.Empty)}\r\nNew Rule={rItem.RuleString.Replace("\r\n", String.Empty)} ");
                                    
                                    // Besides rule, start and end, onAirStart is moved by the same
                                    // amount as start. + binds tighter than ??, so with a stored
                                    // start of 10:00, an onAirStart of 09:55 and a parsed start of
                                    // 11:00, the value written is 10:55. If either start is null,
                                    // the sum is null and the stored onAirStart is written back
                                    // unchanged.
                                    cmd.CommandText = "UPDATE event SET recurrenceRule=@rule, start=@start, end=@end, onAirStart=@onAirStart WHERE id=@id";
                                    
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.AddWithValue("@start", rItem.StartTime);
                                    cmd.Parameters.AddWithValue("@end", endTime);
                                    // onAirStart moves with start, so EventExtender keeps its offset.
                                    cmd.Parameters.AddWithValue("@onAirStart", item.OnAirStartTime + (rItem.StartTime - item.StartTime) ?? item.OnAirStartTime);
                                    cmd.Parameters.AddWithValue("@rule", rItem.RuleString);
                                    cmd.Parameters.AddWithValue("@id", item.Id);

                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    // Failure is logged with a source label. The event row keeps
                                    // its old values and the extender below still runs.
                                    ErrorLog.Log(ErrorLogType.ERROR, "ExtendRecurrenceAgent:ExtendEventSchedules", "Error Updating event schedule : " + ex.Message);
                                }
                            }
                            // EventExtender receives the parsed rule and the row as it was loaded,
                            // including its original onAirStart.
                            EventExtender ee = new EventExtender(EventSubscription, rItem, item);
                            if (ee != null)
                                ee.Extend(dbConn, daysToExtend);
                        }
                    }
                }
            }
        }
        #endregion
    }

    #region Child classes
    /// <summary>
    /// Holds one master schedule entry: resource, recurrence, timing, rating and client fields.
    /// Only Duration has logic, and it is derived from the two times.
    /// </summary>
    public class BrandoMasterSchedule
    {
        /// <summary>
        /// Id and IsLive default to 0, while the nullable fields default to null, so an unfilled
        /// instance has no times and no Duration.
        /// </summary>
        public int Id { get; set; } = 0;
        public string ResourceTitle { get; set; }
        public uint? ResourceID { get; set; } = null;
        public int? ResourceTypeID { get; set; } = null;
        public int? ResourceChannel { get; set; } = null;
        public string RecurrenceRule { get; set; }
        public int? RecurrenceParentID { get; set; } = null;
        public DateTime? StartTime { get; set; } = null;
        public DateTime? EndTime { get; set; } = null;
        public int IsLive { get; set; } = 0;
        public TimeSpan? TagTime { get; set; } = null;
        public DateTime? CountdownTo { get; set; } = null;
        public string Rating { get; set; }
        public uint? ClientId { get; set; } = null;
        /// <summary>
        /// Duration is read-only and recomputed on each access, so it always follows the current
        /// StartTime and EndTime.
        /// </summary>
        public TimeSpan? Duration
        {
            get
            {
                // Duration is null unless both times are present.
                if (EndTime == null || StartTime == null)
                    return null;

                // Computed as end minus start: 10:00 to 11:30 gives 1:30, and an end before the
                // start gives a negative span.
                return EndTime.GetValueOrDefault().Subtract(StartTime.GetValueOrDefault());
            }
        }
    }
    #endregion
}
