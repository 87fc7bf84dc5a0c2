/*
 * Scheduled agent that loads every master_schedule row with a recurrence rule and passes each rule
 * to RecurringItem.Parse, along with the ExtendRecurrenceDays and PreviousScheduleDays
 * preferences. It then hands each parsed item to an extender chosen by the row's resource type.
 * When parsing yields a different rule string, the row's rule, start and end time are rewritten
 * first, each in its own transaction. All rows are read into memory and the reader is closed
 * before any write, because the same connection and command are reused for the updates. A failure
 * while reading or updating one row is logged and the loop continues; any other exception, such as
 * one thrown by an extender, ends the run and goes to UpdateEventErrorStatus.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BLSoft;
using MySql.Data.MySqlClient;
using RecurringRuleParser;
using BrandoModule2;
using System.Data.Common;

namespace D2_Service
{
    //
    //  This service is responsible for finding recurring events in the master schedule that are near their repeat dates, and extending the dates forward out of convenience
    //
	internal class BRExtendRecurrence : D2ScheduledEvent
	{
		internal BRExtendRecurrence(D2Subscription SubscriptionIn) : base(SubscriptionIn, "Recurring Schedule Extender")
		{

        }

        //
        //  The agent will run at 2AM by default, or the time set in the Flow Administrator on the D2 Subscription Event tab
        //
		internal override System.DateTime NextRunTime
		{
			get
			{
				// With no previous run the agent is due at once, so the first pass happens as soon
				// as the scheduler checks it rather than waiting for the configured hour.
				if (this.LastRunTime == null)
				{
					return System.DateTime.Now;
				}
				// After the first run, the next one comes from the ExtendRecurrenceTimeOfDay
				// preference, with 02:00:00 as the default, taken relative to the last run.
				return this.GetTimeOfDayPreference(this.LastRunTime.Value, "ExtendRecurrenceTimeOfDay", "02:00:00");
			}
		}

		internal override void RunEvent()
		{
			this.IsRunning = true;
			try
			{
				// Zero or negative values fall back to 30, so a preference of 0 or -5 still
				// extends by 30 days, and Parse and Extend here only ever receive a positive
				// window.
				int extendDays = this.GetIntPreference("ExtendRecurrenceDays", 30);
				if (extendDays < 1)
					extendDays = 30;

                // Unlike extendDays, this value is passed on unchecked, so 0 or a negative number
                // reaches RecurringItem.Parse as is.
                int previousScheduleDays = this.GetIntPreference("PreviousScheduleDays", 7);

                using (MySqlConnection conn = QuickDataHelper.GetDBConnection(EventSubscription.GetSubscriptionConnection.ConnectionString))
				{
					if (conn != null)
					{
						conn.Open();
                        using (MySqlCommand cmd = new MySqlCommand())
                        {
                            // Rows are buffered here because the reader must be closed before the
                            // same connection can run the UPDATE statements below.
                            List<BrandoMasterSchedule> updates = new List<BrandoMasterSchedule>();
                            cmd.CommandType = System.Data.CommandType.Text;
                            cmd.Connection = conn;
                            MySqlDataReader rdr = null;
                            // The ordinal reads below depend on this column order; reordering or
                            // inserting a column means changing every GetXxx index to match.
                            cmd.CommandText = "SELECT id, resourceTitle, resourceID, resourceTypeID, resourceChannel, recurrenceRule, recurrenceParentID, startTime, endTime, isLive, tagTime, countdownTo, rating, clientID FROM master_schedule WHERE recurrenceRule IS NOT NULL";
                            
                            // Read all recurring items into a List<BrandoMasterSchedule>
                            rdr = cmd.ExecuteReader();
                            if (rdr != null)
                            {
                                if (rdr.HasRows)
                                {
                                    while (rdr.Read())
                                    {
                                        // A row that fails to convert, for example because a
                                        // column has an unexpected type, is logged and skipped,
                                        // and the remaining rows are still read.
                                        try
                                        {
                                            BrandoMasterSchedule item = new BrandoMasterSchedule()
                                            {
                                                Id = rdr.GetInt32(0),
                                                ResourceTitle = rdr.IsDBNull(1) ? null : rdr.GetString(1),
                                                ResourceID = rdr.IsDBNull(2) ? (uint?)null : rdr.GetUInt32(2),
                                                ResourceTypeID = rdr.IsDBNull(3) ? (int?)null : rdr.GetInt32(3),
                                                ResourceChannel = rdr.IsDBNull(4) ? (int?)null : rdr.GetInt32(4),
                                                RecurrenceRule = rdr.IsDBNull(5) ? null : rdr.GetString(5),
                                                RecurrenceParentID = rdr.IsDBNull(6) ? (int?)null : rdr.GetInt32(6),
                                                StartTime = rdr.IsDBNull(7) ? (DateTime?)null : rdr.GetDateTime(7),
                                                EndTime = rdr.IsDBNull(8) ? (DateTime?)null : rdr.GetDateTime(8),
                                                IsLive = rdr.IsDBNull(9) ? 0 : rdr.GetInt32(9),
                                                TagTime = rdr.IsDBNull(10) ? (TimeSpan?)null : rdr.GetTimeSpan(10),
                                                CountdownTo = rdr.IsDBNull(11) ? (DateTime?)null : rdr.GetDateTime(11),
                                                Rating = rdr.IsDBNull(12) ? null : rdr.GetString(12),
                                                ClientId = rdr.IsDBNull(13) ? (uint?)null : rdr.GetUInt32(13)
                                            };
                                            if (item != null)
                                            {
                                                updates.Add(item);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            ErrorLog.Log(ErrorLogType.FATAL, this.EventSubscription.FlowUrl, $"{nameof(BRExtendRecurrence)} - Read MasterSchedule Error {ex.Message}");
                                        }
                                    }
                                }
                                // Closing the reader frees the connection for the UPDATE commands
                                // issued in the loop, since a MySQL connection refuses another
                                // command while a reader is open on it.
                                rdr.Close();
                            }




                            // Iterate through the list extending or rewriting master schedule recurring items
                            foreach (BrandoMasterSchedule item in updates)
                            {
                                // The SELECT already excludes NULL rules, but an empty string
                                // still passes that filter and is skipped here.
                                if (!String.IsNullOrEmpty(item.RecurrenceRule))
                                {
                                    // Parse must return true and give a known frequency before
                                    // anything is written; otherwise the row is neither updated
                                    // nor extended, and only an error is logged.
                                    RecurringItem recurrenceItem = new RecurringItem(item.RecurrenceRule);
                                    if (recurrenceItem != null)
                                    {
                                        if (Globals.Verbose)
                                        {
                                            // The verbose trace strips CR LF pairs so that a
                                            // multi-line rule fits on one log line.
                                            ErrorLog.Log(ErrorLogType.DEBUG, $"RecurringItem.Parse - Rule msid='{item.Id}' Type='{recurrenceItem.RecurringType.GetAttributeDescription()} Rule={item.RecurrenceRule.Replace("\r\n", String.Empty)}");
                                        }
                                        // Try to parse the rule for extension
                                        if (recurrenceItem.Parse(extendDays, previousScheduleDays) && recurrenceItem.Frequency != RecurringFrequency.Unknown)
                                        {
                                            // If we changed the rule, we need to update the whole recurring item using the calculated start time
                                            if (!item.RecurrenceRule.Equals(recurrenceItem.RuleString))
                                            {
                                                // The end time stays null unless both a duration and
                                                // a new start exist. For example, a 1 hour duration
                                                // with a new start of 09:00 gives an end of 10:00,
                                                // while a missing duration writes NULL to endTime.
                                                DateTime? endtime = null;
                                                if (item.Duration != null && recurrenceItem.StartTime != null)
                                                {
                                                    endtime = recurrenceItem.StartTime.Value.Add(item.Duration.Value);
                                                }

                                                // Each rewritten row gets its own transaction, so a
                                                // failed update rolls back only that row and earlier
                                                // commits stay.
                                                using (MySqlTransaction trans = conn.BeginTransaction())
                                                {
                                                    try
                                                    {
                                                        ErrorLog.Log(ErrorLogType.DEBUG, this.EventSubscription.FlowUrl, $"UPDATE master_schedule id='{item.Id}' startTime='{recurrenceItem.StartTime}' endTime='{endtime}' \r\nOld Rule={item.RecurrenceRule.Replace("\r\n", String.Empty)}\r\nNew Rule={recurrenceItem.RuleString.Replace("\r\n", String.Empty)} ");

                                                        cmd.CommandText = "UPDATE master_schedule SET recurrenceRule=@rule, startTime=@start, endTime=@end WHERE id=@msid";
                                                        // The command object is reused for every item, so
                                                        // the previous item's parameters must be cleared or
                                                        // the same names would be added twice.
                                                        cmd.Parameters.Clear();

                                                        cmd.Parameters.AddWithValue("@start", recurrenceItem.StartTime);
                                                        cmd.Parameters.AddWithValue("@end", endtime);
                                                        cmd.Parameters.AddWithValue("@rule", recurrenceItem.RuleString);
                                                        cmd.Parameters.AddWithValue("@msid", item.Id);

                                                        cmd.ExecuteNonQuery();
                                                        trans.Commit();
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // After the rollback the error is logged and
                                                        // execution goes on to the extender below, which
                                                        // still receives recurrenceItem with the newly
                                                        // parsed rule.
                                                        trans.Rollback();
                                                        ErrorLog.Log(ErrorLogType.FATAL, $"{nameof(BRExtendRecurrence)} - Error Updating master_schedule : {ex.Message}");
                                                    }
                                                }
                                            }

                                            // Create the BrandoRecurringExtender which will now extend the underlying resource with the new recurrenceRule
                                            BrandoRecurringExtender extender = CreateBrandoRecurringExtender(this.EventSubscription, recurrenceItem, item);
                                            // The extender runs for every successfully parsed
                                            // item, whether or not its rule changed. A null
                                            // extender, returned for incomplete rows or unlisted
                                            // resource types, is skipped.
                                            extender?.Extend(extendDays);
                                        }
                                        else
                                        {
                                            ErrorLog.Log(ErrorLogType.ERROR, $"{nameof(BRExtendRecurrence)} - Unable to Parse Rule");
                                        }


                                    }
                                }
                            }
                        }
					}
					// Reached only when the loop finished without an uncaught exception; otherwise
					// the catch records the error instead of this status.
					this.UpdateEventStatus(conn, $"Extended Recurring Schedule at {this.NextRunTime}", D2ScheduledEvent.SupportedStatus.G);
				}
			}
			catch (Exception ex)
			{
				this.UpdateEventErrorStatus(ex);
			}
			// The catch does not rethrow, so the running flag is cleared after both success and
			// failure.
			this.IsRunning = false;
		}






        /// <summary>
        /// Picks the extender class from the row's resource type. ResourceID, ResourceTypeID and
        /// ResourceChannel must all be set, otherwise null is returned. Lower3rds and Lower3rdTails
        /// share one extender, and any type value not listed in the switch also yields null.
        /// </summary>
        private BrandoRecurringExtender CreateBrandoRecurringExtender(D2Subscription subscriptionIn, RecurringItem item, BrandoMasterSchedule masterSchedule)
        {
            BrandoRecurringExtender extender = null;

            if (masterSchedule.ResourceID != null && masterSchedule.ResourceTypeID != null && masterSchedule.ResourceChannel != null)
            {
                // The cast does not check that the integer is a defined BrandoResourceType member;
                // an undefined value simply matches no case.
                BrandoResourceType resourceTypeId = (BrandoResourceType)masterSchedule.ResourceTypeID;
                switch (resourceTypeId)
                {
                    case BrandoResourceType.Bugs:
                        extender = new BrandoBugExtender(this.EventSubscription, item, masterSchedule);
                        break;
                    case BrandoResourceType.Programs:
                        extender = new BrandoProgramExtender(this.EventSubscription, item, masterSchedule);
                        break;
                    case BrandoResourceType.Nexts:
                        extender = new BrandoNextsExtender(this.EventSubscription, item, masterSchedule);
                        break;
                    case BrandoResourceType.Lower3rds:
                    case BrandoResourceType.Lower3rdTails:
                        extender = new BrandoLower3rdExtender(this.EventSubscription, item, masterSchedule);
                        break;
                    case BrandoResourceType.Bumpers:
                        extender = new BrandoBumperExtender(this.EventSubscription, item, masterSchedule);
                        break;
                }
            }
            return extender;
        }
    }
}
