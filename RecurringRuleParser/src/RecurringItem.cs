/*
 * Reads an iCalendar-style recurrence text (DTSTART, DTEND and RRULE lines, plus an optional
 * EXDATE line) into typed properties, and uses Telerik's RecurrenceRule to move the rule's range
 * so its occurrences cover a window around today. The constructor only stores the text and
 * classifies it, so Parse must be called before Rule or the parsed properties hold values. Parse
 * reads the elements and parses the rule. It then rebuilds the rule's range through
 * ValidateOccurenceRange and GetRuleRange, clips it to the look-ahead window and drops past
 * exceptions. If the rebuilt rule's text differs, Parse re-reads the properties from that text so
 * they match Rule.
 */
using System;
using System.Collections.Generic;
using Telerik.Web.UI;
using System.Globalization;
using System.Linq;

namespace RecurringRuleParser
{
    public class RecurringItem
    {
        /// <summary>
        /// Key/value map of the last string read by ParseRuleElements, replaced on each call; the
        /// getters below read from it.
        /// </summary>
        private Dictionary<string, string> ruleKeys;

        public RecurringType RecurringType { get; private set; }
        public List<DayOfWeek> Days { get; private set; }
        public int? Interval { get; private set; }
        public DateTime? Until { get; private set; }
        public int? Count { get; private set; }
        public RecurringFrequency Frequency { get; private set; }
        public int? ByMonth { get; private set; }
        public int? ByMonthDay { get; private set; }
        public int? BySetPos { get; private set; }
        /// <summary>
        /// Null until Parse succeeds; after that it is the rebuilt rule, not necessarily the one
        /// RuleString first held.
        /// </summary>
        public RecurrenceRule Rule { get; private set; }
        /// <summary>
        /// Publicly settable, but each ParseRuleElements call overwrites StartTime, EndTime and
        /// ScheduleExceptions from the rule text.
        /// </summary>
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public List<DateTime> ScheduleExceptions { get; set; }
        /// <summary>
        /// Parse may replace this with the text of the rebuilt rule.
        /// </summary>
        public string RuleString { get; private set; }

        /// <summary>
        /// Only stores the text and classifies it; every other property stays unset until Parse
        /// runs.
        /// </summary>
        public RecurringItem(string ruleStr)
        {
            RuleString = ruleStr;
            RecurringType = GetItemType(RuleString);
        }

        /// <summary>
        /// Returns true when a rule was parsed and its range rebuilt, and false when anything
        /// throws; daysAheadToExtend sets how far past today occurrences should reach, and
        /// keepPrevScheduleDays sets how many past days are kept.
        /// </summary>
        public bool Parse(int daysAheadToExtend, int keepPrevScheduleDays = 7)
        {
            try
            {
                ParseRuleElements();
                RecurrenceRule rule;
                if (RecurrenceRule.TryParse(RuleString, out rule) &&
                    rule != null)
                {
                    // Exception dates are added to the produced occurrences so both count as
                    // already used against a COUNT limit when the range is moved.
                    int usedOccurrences = rule.Occurrences.Count() + 
                        (rule.HasExceptions ? rule.Exceptions.Count : 0);
                    rule = ValidateOccurenceRange(rule, 
                        keepPrevScheduleDays, daysAheadToExtend, usedOccurrences);
                }

                // Clips to a window from today to the earlier of the look-ahead end and the last
                // occurrence; with daysAheadToExtend 14 the window ends 15 days ahead unless the
                // last occurrence comes sooner.
                if (rule.HasOccurrences && rule.Occurrences.Count() > 0)
                {
                    rule.SetEffectiveRange(DateTime.Today, 
                        Utils.Min(DateTime.Today.AddDays(daysAheadToExtend + 1), 
                            rule.Occurrences.Last()));
                }

                if (rule.HasExceptions)
                {
                    // The matches are copied with ToList first, so removing them does not alter
                    // the collection being enumerated.
                    foreach (DateTime exception in rule.Exceptions.Where(x => x < rule.Range.Start).ToList())
                    {
                        rule.Exceptions.Remove(exception);
                    }
                }

                // If rebuilding changed the rule's text, the properties are re-read from the new
                // text so they describe Rule; RecurringType is not recomputed.
                if (!RuleString.Equals(rule.ToString()))
                {
                    RuleString = rule.ToString();
                    ParseRuleElements();
                }

                Rule = rule;

                return Rule != null;
            }
            catch { }

            // Reached when the body throws, including when a rule that failed to parse is used
            // below.
            return false;
        }

        /// <summary>
        /// Refreshes ruleKeys and the parsed properties from RuleString; INTERVAL, BYMONTH,
        /// BYMONTHDAY or BYSETPOS values that are not integers throw here.
        /// </summary>
        private void ParseRuleElements()
        {
            ruleKeys = GetRuleElements(RuleString);
            Days = GetItemDays(ruleKeys);
            Interval = GetInterval(ruleKeys);
            Until = GetItemEndDate(ruleKeys);
            Count = GetItemCount(ruleKeys);
            Frequency = GetItemFrequency(ruleKeys);
            ByMonth = GetByMonth(ruleKeys);
            ByMonthDay = GetByMonthDay(ruleKeys);
            BySetPos = GetBySetPos(ruleKeys);
            StartTime = GetItemStartTime(ruleKeys);
            EndTime = GetItemEndTime(ruleKeys);
            ScheduleExceptions = GetScheduledExceptions(ruleKeys);
        }

        /// <summary>
        /// Moves the rule's range forward so occurrences reach daysAheadToExtend days past today
        /// while keeping keepPrevScheduleDays of history; usedOccurrences is how many occurrences
        /// of a COUNT limit are already spent.
        /// </summary>
        private RecurrenceRule ValidateOccurenceRange(RecurrenceRule rule, 
            int keepPrevScheduleDays, int daysAheadToExtend, int usedOccurrences)
        {
            // Extend the rule if need be
            DateTime? lastOccurrence = rule.Occurrences.Count() > 0 ?
                (DateTime?)rule.Occurrences.Last() : null;
            // Each pass restarts the range at the last occurrence while that occurrence is before
            // today, occurrences remain under the limit and the end date is after today; HasValue
            // is tested first, so Last() is only called on a non-empty rule.
            while (lastOccurrence.HasValue &&
                OccurenceRangeNeedsExtending(rule,
                    DateTime.Now.Date, DateTime.Now.Date.AddDays(daysAheadToExtend), usedOccurrences))
            {
                rule = GetRuleRange(rule, 
                    lastOccurrence.Value, rule.Range.RecursUntil, usedOccurrences);
                // A null rebuild ends the loop, and the null check below then skips all further
                // adjustment and returns null.
                if (rule == null) break;

                lastOccurrence = rule.Occurrences.Count() > 0 ?
                    (DateTime?)rule.Occurrences.Last() : null;

                // The new range starts on the previous last occurrence, which it produces again,
                // so one is subtracted; if nothing new came out, the loop stops instead of
                // repeating.
                usedOccurrences = rule.Occurrences.Count() - 1;
                if (usedOccurrences <= 0) break;
            }

            if (rule != null)
            {
                lastOccurrence = rule.Occurrences.Count() > 0 ?
                    (DateTime?)rule.Occurrences.Last() : null;

                // If the end of the range doesn't extend at least remain a week into the future, extend the range in a week
                bool extend = rule.Range.MaxOccurrences != int.MaxValue ?
                    usedOccurrences < rule.Range.MaxOccurrences :
                    rule.Range.RecursUntil >= DateTime.Today;

                // extend is true for a COUNT-limited rule while spent occurrences are below the
                // limit, and otherwise while the end date is today or later.
                if (lastOccurrence.HasValue &&
                    lastOccurrence < DateTime.Today.AddDays(daysAheadToExtend) &&
                    extend)
                {
                    // newStart is today minus keepPrevScheduleDays at the range start's time of
                    // day, but never earlier than the current start.
                    DateTime newStart = Utils.Max(rule.Range.Start,
                        UpdateStartDate(rule.Range.Start,
                            DateTime.Today.AddDays(-keepPrevScheduleDays)));
                    // Cuts the range to end one second before the new start, so the count below
                    // holds only the occurrences the new range no longer produces.
                    rule.SetEffectiveRange(rule.Range.Start,
                        newStart.AddSeconds(-1));
                    usedOccurrences = rule.Occurrences.Count();
                    // Passing the spent occurrences lets GetRuleRange lower the remaining COUNT
                    // limit by that amount.
                    rule = GetRuleRange(rule, newStart,
                            rule.Range.RecursUntil, usedOccurrences);
                }

                // Remove any occurrences that ended more than a days before
                // Only if it's not a Count (finite) rule
                if (rule.Occurrences.Count() > 0 && DateTime.Today <= rule.Range.RecursUntil)
                {
                    // A first occurrence ten days back with keepPrevScheduleDays 7 moves the start
                    // to seven days back at that occurrence's time; no used count is passed, so
                    // the limit is left unchanged.
                    DateTime firstOccurrence = rule.Occurrences.First();
                    if (!Count.HasValue)
                    {
                        if (firstOccurrence < DateTime.Today.AddDays(-keepPrevScheduleDays))
                        {
                            rule = GetRuleRange(rule, UpdateStartDate(firstOccurrence,
                                DateTime.Today.AddDays(-keepPrevScheduleDays)), rule.Range.RecursUntil);
                        }
                    }
                }
            }

            return rule;
        }

        /// <summary>
        /// Keeps the date of newDate and the hour, minute, second and kind of startTime; a 09:30:00
        /// start moved to seven days ago gives that day at 09:30:00.
        /// </summary>
        private DateTime UpdateStartDate(DateTime startTime, DateTime newDate)
        {
            return new DateTime(newDate.Year, newDate.Month, newDate.Day,
                                startTime.Hour, startTime.Minute, startTime.Second, startTime.Kind);
        }

        /// <summary>
        /// True when the last occurrence falls before startTime, fewer than the maximum occurrences
        /// are used and the end date's day is after startTime; callers must ensure the rule has
        /// occurrences, since Last() is called unconditionally.
        /// </summary>
        private bool OccurenceRangeNeedsExtending(RecurrenceRule rule, 
            DateTime startTime, DateTime endTime, int usedOccurrences)
        {
            bool extend = false;
            DateTime lastOcc = rule.Occurrences.Last();
            extend = lastOcc < startTime &&
                     usedOccurrences < rule.Range.MaxOccurrences &&
                     rule.Range.RecursUntil.Date > startTime;

            return extend;
        }

        /// <summary>
        /// Builds a new rule with the same pattern, duration, candidate limit and exceptions over
        /// start to end; a finite limit is reduced by usedOccurrences, so a limit of 10 with 4 used
        /// gives 6, while int.MaxValue stays unbounded.
        /// </summary>
        private RecurrenceRule GetRuleRange(RecurrenceRule rule, 
            DateTime start, DateTime end, int usedOccurrences = 0)
        {
            int maxOccurrences = rule.Range.MaxOccurrences != int.MaxValue ?
                rule.Range.MaxOccurrences - usedOccurrences : rule.Range.MaxOccurrences;
            RecurrenceRange range = new RecurrenceRange(start,
                rule.Range.EventDuration, end, maxOccurrences);
            if (range != null)
            {
                RecurrenceRule ret = RecurrenceRule.FromPatternAndRange(rule.Pattern, range);
                if (ret != null)
                {
                    ret.MaximumCandidates = rule.MaximumCandidates;
                    if (rule.HasExceptions)
                    {
                        ret.Exceptions = rule.Exceptions;
                    }
                }
                return ret;
            }

            return null;
        }

        /// <summary>
        /// COUNT is tested before UNTIL, so text holding both is classed as Count; non-empty text
        /// with neither is Infinite, and null or empty text is None.
        /// </summary>
        private RecurringType GetItemType(string recurrenceRule)
        {
            RecurringType schedType = RecurringType.None;
            if (!String.IsNullOrEmpty(recurrenceRule))
            {
                if (recurrenceRule.Contains("COUNT"))
                {
                    schedType = RecurringType.Count;
                }
                else if (recurrenceRule.Contains("UNTIL"))
                {
                    schedType = RecurringType.UntilDate;
                }
                else
                {
                    schedType = RecurringType.Infinite;
                }
            }
            return schedType;
        }

        /// <summary>
        /// A missing or non-numeric COUNT gives null rather than throwing.
        /// </summary>
        private int? GetItemCount(Dictionary<string, string> ruleKeys)
        {
            int? recCount = null;
            string strCount = string.Empty;
            if (ruleKeys != null && ruleKeys.TryGetValue("COUNT", out strCount))
            {
                int cnt = 0;
                if (int.TryParse(strCount, out cnt))
                {
                    recCount = cnt;
                }
            }
            return recCount;
        }

        private DateTime? GetItemEndDate(Dictionary<string, string> ruleKeys)
        {
            DateTime? recEndDate = null;
            string strEndDate = string.Empty;
            if (ruleKeys != null && ruleKeys.TryGetValue("UNTIL", out strEndDate))
            {
                recEndDate = DateTimeFromUTCString(strEndDate);
            }
            return recEndDate;
        }

        private DateTime? GetItemStartTime(Dictionary<string, string> ruleKeys)
        {
            DateTime? startTime = null;
            string strStartTime = string.Empty;
            if (ruleKeys != null && ruleKeys.TryGetValue("DTSTART", out strStartTime))
            {
                startTime = DateTimeFromUTCString(strStartTime);
            }
            return startTime;
        }

        private DateTime? GetItemEndTime(Dictionary<string, string> ruleKeys)
        {
            DateTime? endTime = null;
            string strEndTime = string.Empty;
            if (ruleKeys != null && ruleKeys.TryGetValue("DTEND", out strEndTime))
            {
                endTime = DateTimeFromUTCString(strEndTime);
            }
            return endTime;
        }

        private List<DateTime> GetScheduledExceptions(Dictionary<string, string> ruleKeys)
        {
            List<DateTime> exceptions = new List<DateTime>();
            string strExceptions = string.Empty;
            if (ruleKeys != null && ruleKeys.TryGetValue("EXDATE", out strExceptions))
            {
                // Values are comma separated; entries that do not parse are skipped, so the list
                // may hold fewer dates than the EXDATE value.
                string[] dates = strExceptions.Split(',');
                foreach (string date in dates)
                {
                    DateTime? dt = DateTimeFromUTCString(date);
                    if (dt.HasValue) exceptions.Add(dt.Value);
                }
            }
            return exceptions;
        }

        /// <summary>
        /// Accepts only text matching the compact yyyyMMddTHHmmssZ pattern exactly; any other text
        /// gives null.
        /// </summary>
        private DateTime? DateTimeFromUTCString(string timeStr)
        {
            DateTime? dt = null;
            try
            {
                DateTime dtNew = DateTime.MinValue;
                if (DateTime.TryParseExact(timeStr, "yyyyMMddTHHmmssZ",
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out dtNew))
                {
                    dt = dtNew;
                }
            }
            catch { }

            return dt;
        }

        /// <summary>
        /// Unlike GetItemCount, a non-numeric value throws FormatException here, and the same holds
        /// for the three getters below.
        /// </summary>
        private int? GetInterval(Dictionary<string, string> ruleKeys)
        {
            int? interval = null;
            string intervalString = string.Empty;
            if (ruleKeys != null && ruleKeys.TryGetValue("INTERVAL", out intervalString))
            {
                interval = Convert.ToInt32(intervalString);
            }
            return interval;
        }

        private int? GetByMonth(Dictionary<string, string> ruleKeys)
        {
            int? byMonth = null;
            string byMonthString = string.Empty;
            if (ruleKeys != null && ruleKeys.TryGetValue("BYMONTH", out byMonthString))
            {
                byMonth = Convert.ToInt32(byMonthString);
            }
            return byMonth;
        }

        private int? GetByMonthDay(Dictionary<string, string> ruleKeys)
        {
            int? byMonthDay = null;
            string byMonthDayString = string.Empty;
            if (ruleKeys != null && ruleKeys.TryGetValue("BYMONTHDAY", out byMonthDayString))
            {
                byMonthDay = Convert.ToInt32(byMonthDayString);
            }
            return byMonthDay;
        }

        private int? GetBySetPos(Dictionary<string, string> ruleKeys)
        {
            int? bySetPos = null;
            string bySetPosString = string.Empty;
            if (ruleKeys != null && ruleKeys.TryGetValue("BYSETPOS", out bySetPosString))
            {
                bySetPos = Convert.ToInt32(bySetPosString);
            }
            return bySetPos;
        }

        /// <summary>
        /// Expects DTSTART, DTEND and RRULE lines split by CRLF in that order, then an optional
        /// EXDATE line; a single line gives an empty dictionary.
        /// </summary>
        private Dictionary<string, string> GetRuleElements(string recurrenceRule)
        {
            Dictionary<string, string> schedRules = new Dictionary<string, string>();
            // Only the exact CRLF pair separates lines, so text joined by bare LF is treated as
            // one line.
            string[] Split = System.Text.RegularExpressions.Regex.Split(recurrenceRule, "\r\n");
            if (Split.Count() > 1)
            {
                // Start Date
                if (Split.Length > 0)
                {
                    // Each header line is split at every colon and only the first two pieces are
                    // kept, so a value containing a colon is cut at it.
                    string[] start = Split[0].Split(':');
                    if (start.Length > 1)
                    {
                        schedRules.Add(start[0], start[1]);
                    }
                }

                // End Date
                if (Split.Length > 1)
                {
                    string[] end = Split[1].Split(':');
                    if (end.Length > 1)
                    {
                        schedRules.Add(end[0], end[1]);
                    }
                }

                // Exception Dates, read before Split is reused for the rule's parts below
                if (Split.Length > 3)
                {
                    string[] exceptions = Split[3].Split(':');
                    if (exceptions.Length > 1)
                    {
                        schedRules.Add(exceptions[0], exceptions[1]);
                    }
                }

                // Recurrence Rule
                if (Split.Length > 2)
                {
                    string rule = Split[2];
                    // GetElemValue drops the RRULE: prefix, so RRULE:FREQ=WEEKLY;BYDAY=MO,WE gives
                    // the parts FREQ=WEEKLY and BYDAY=MO,WE.
                    Split = GetElemValue(rule).Split(';');
                    for (int i = 0; i < Split.Length; i++)
                    {
                        string[] elem = Split[i].Split('=');
                        // Each part must hold '=', since a part without it throws on elem[1]; Add
                        // also throws if a key repeats, such as FREQ given twice, and either
                        // failure makes Parse return false.
                        schedRules.Add(elem[0], elem[1]);
                    }
                }
            }

            return schedRules;
        }

        /// <summary>
        /// Tokens with a position prefix, such as 1MO or -1FR, match no case and are skipped; the
        /// sort orders by DayOfWeek value, so WE,MO,SU becomes Sunday, Monday, Wednesday.
        /// </summary>
        private List<DayOfWeek> GetItemDays(Dictionary<string, string> ruleKeys)
        {
            List<DayOfWeek> dayOfWeeks = new List<DayOfWeek>();
            string[] days = new string[0];
            if (ruleKeys.ContainsKey("BYDAY"))
            {
                days = ruleKeys["BYDAY"].Split(',');
            }

            foreach (string day in days)
            {
                switch (day)
                {
                    case "MO":
                        dayOfWeeks.Add(DayOfWeek.Monday);
                        break;
                    case "TU":
                        dayOfWeeks.Add(DayOfWeek.Tuesday);
                        break;
                    case "WE":
                        dayOfWeeks.Add(DayOfWeek.Wednesday);
                        break;
                    case "TH":
                        dayOfWeeks.Add(DayOfWeek.Thursday);
                        break;
                    case "FR":
                        dayOfWeeks.Add(DayOfWeek.Friday);
                        break;
                    case "SA":
                        dayOfWeeks.Add(DayOfWeek.Saturday);
                        break;
                    case "SU":
                        dayOfWeeks.Add(DayOfWeek.Sunday);
                        break;
                }
            }

            dayOfWeeks.Sort();

            return dayOfWeeks;
        }

        /// <summary>
        /// Matching ignores case; values such as MINUTELY or SECONDLY leave Unknown.
        /// </summary>
        private RecurringFrequency GetItemFrequency(Dictionary<string, string> ruleKeys)
        {
            RecurringFrequency frequency = RecurringFrequency.Unknown;
            
            if (ruleKeys.ContainsKey("FREQ"))
            {
                switch (ruleKeys["FREQ"].ToLower())
                {
                    case "daily":
                        frequency = RecurringFrequency.Daily;
                        break;
                    case "weekly":
                        frequency = RecurringFrequency.Weekly;
                        break;
                    case "monthly":
                        frequency = RecurringFrequency.Monthly;
                        break;
                    case "yearly":
                        frequency = RecurringFrequency.Yearly;
                        break;
                    case "hourly":
                        frequency = RecurringFrequency.Hourly;
                        break;
                }
            }

            return frequency;
        }

        /// <summary>
        /// Returns the text between the first and second colon, trimmed; text with no colon throws.
        /// </summary>
        private string GetElemValue(string elem)
        {
            return elem.Split(':')[1].Trim();
        }
    }
}
