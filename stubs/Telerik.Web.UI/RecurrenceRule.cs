// Stand-in for Telerik.Web.UI's RecurrenceRule, RecurrenceRange and RecurrencePattern: the text form
// "DTSTART:..\r\nDTEND:..\r\nRRULE:FREQ=..;..\r\n" with an optional EXDATE line, and real occurrence
// expansion for FREQ HOURLY, DAILY, WEEKLY, MONTHLY and YEARLY with INTERVAL, BYDAY, BYMONTHDAY,
// BYMONTH, BYSETPOS, WKST, COUNT, UNTIL and EXDATE. Times are kept as written, with a Z suffix.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Telerik.Web.UI
{
    /// <summary>
    /// Telerik's RecurrenceRange has the same four-argument constructor and settable Start,
    /// EventDuration, RecursUntil and MaxOccurrences, and this stub keeps them as given.
    /// </summary>
    public class RecurrenceRange
    {
        public RecurrenceRange(DateTime start, TimeSpan eventDuration, DateTime recursUntil, int maxOccurrences)
        {
            Start = start;
            EventDuration = eventDuration;
            RecursUntil = recursUntil;
            MaxOccurrences = maxOccurrences;
        }

        public DateTime Start { get; set; }
        public TimeSpan EventDuration { get; set; }
        /// <summary>DateTime.MaxValue when the rule has no UNTIL.</summary>
        public DateTime RecursUntil { get; set; }
        /// <summary>int.MaxValue when the rule has no COUNT.</summary>
        public int MaxOccurrences { get; set; }
    }

    /// <summary>The RRULE parts in the order they were written; COUNT and UNTIL come from the range.</summary>
    public class RecurrencePattern
    {
        /// <summary>
        /// Telerik's RecurrencePattern exposes the rule through typed public properties such as
        /// Frequency and Interval. This stub keeps only the raw RRULE parts, reads them through
        /// internal members, and gives code outside its assembly none of those properties.
        /// </summary>
        internal readonly List<KeyValuePair<string, string>> Parts = new List<KeyValuePair<string, string>>();

        internal string Get(string key) => Parts.FirstOrDefault(p => p.Key == key).Value;

        internal string Frequency => Get("FREQ");

        internal int Interval => int.TryParse(Get("INTERVAL"), out int interval) && interval > 0 ? interval : 1;

        internal List<int> Numbers(string key) =>
            (Get(key) ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToList();

        /// <summary>BYDAY entries as (ordinal, day); ordinal 0 when none is written, as in "MO" against "2MO" or "-1FR".</summary>
        internal List<KeyValuePair<int, DayOfWeek>> Days()
        {
            var days = new List<KeyValuePair<int, DayOfWeek>>();
            foreach (string token in (Get("BYDAY") ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string code = token.Substring(token.Length - 2);
                string ordinal = token.Substring(0, token.Length - 2);
                days.Add(new KeyValuePair<int, DayOfWeek>(ordinal.Length == 0 ? 0 : int.Parse(ordinal, CultureInfo.InvariantCulture), Day(code)));
            }
            return days;
        }

        internal static DayOfWeek Day(string code)
        {
            int index = Array.IndexOf(new[] { "SU", "MO", "TU", "WE", "TH", "FR", "SA" }, code);
            if (index < 0) throw new FormatException("Unknown day " + code);
            return (DayOfWeek)index;
        }
    }

    /// <summary>
    /// Telerik's RecurrenceRule is abstract, and TryParse returns a per-frequency subclass such as
    /// DailyRecurrenceRule. This stub is one concrete class for every FREQ, and its constructor is
    /// private, so TryParse and FromPatternAndRange are the only ways to get a rule.
    /// </summary>
    public class RecurrenceRule
    {
        private const string DateFormat = "yyyyMMdd'T'HHmmss'Z'";
        private static readonly string[] Frequencies = { "HOURLY", "DAILY", "WEEKLY", "MONTHLY", "YEARLY" };
        private DateTime effectiveStart = DateTime.MinValue;
        private DateTime effectiveEnd = DateTime.MaxValue;

        private RecurrenceRule(RecurrencePattern pattern, RecurrenceRange range)
        {
            Pattern = pattern;
            Range = range;
        }

        public RecurrencePattern Pattern { get; private set; }
        public RecurrenceRange Range { get; private set; }
        public IList<DateTime> Exceptions { get; set; } = new List<DateTime>();
        /// <summary>How many candidate dates are looked at, at most, so an endless rule still ends.</summary>
        public int MaximumCandidates { get; set; } = 3000;

        public bool HasExceptions => Exceptions != null && Exceptions.Count > 0;

        public bool HasOccurrences => Occurrences.Any();

        public static RecurrenceRule FromPatternAndRange(RecurrencePattern pattern, RecurrenceRange range)
        {
            return pattern == null || range == null ? null : new RecurrenceRule(pattern, range);
        }

        public static bool TryParse(string text, out RecurrenceRule rule)
        {
            rule = null;
            try
            {
                DateTime? start = null, end = null;
                var pattern = new RecurrencePattern();
                var exceptions = new List<DateTime>();
                DateTime until = DateTime.MaxValue;
                int count = int.MaxValue;
                foreach (string line in (text ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = line.IndexOf(':');
                    if (colon < 0) return false;
                    string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                    switch (name)
                    {
                        case "DTSTART": start = ParseDate(value); break;
                        case "DTEND": end = ParseDate(value); break;
                        case "EXDATE": exceptions.AddRange(value.Split(',').Select(ParseDate)); break;
                        case "RRULE":
                            foreach (string part in value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                string[] pair = part.Split('=');
                                if (pair.Length != 2) return false;
                                if (pair[0] == "COUNT") count = int.Parse(pair[1], CultureInfo.InvariantCulture);
                                if (pair[0] == "UNTIL") until = ParseDate(pair[1]);
                                pattern.Parts.Add(new KeyValuePair<string, string>(pair[0], pair[1]));
                            }
                            break;
                    }
                }
                if (start == null || !Frequencies.Contains(pattern.Frequency)) return false;
                pattern.Days();
                pattern.Numbers("BYMONTHDAY");
                pattern.Numbers("BYMONTH");
                pattern.Numbers("BYSETPOS");
                TimeSpan duration = end.HasValue ? end.Value - start.Value : TimeSpan.Zero;
                rule = new RecurrenceRule(pattern, new RecurrenceRange(start.Value, duration, until, count)) { Exceptions = exceptions };
                return true;
            }
            catch (Exception)
            {
                rule = null;
                return false;
            }
        }

        private static DateTime ParseDate(string value)
        {
            return DateTime.ParseExact(value.Trim(), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>Occurrences outside start..end are left out; they still count against COUNT.</summary>
        public void SetEffectiveRange(DateTime start, DateTime end)
        {
            effectiveStart = start;
            effectiveEnd = end;
        }

        public IEnumerable<DateTime> Occurrences
        {
            get
            {
                int candidates = 0, counted = 0;
                foreach (DateTime candidate in Candidates())
                {
                    if (candidates++ >= MaximumCandidates || candidate > Range.RecursUntil || counted++ >= Range.MaxOccurrences || candidate > effectiveEnd)
                    {
                        yield break;
                    }
                    if (candidate >= effectiveStart && (Exceptions == null || !Exceptions.Contains(candidate)))
                    {
                        yield return candidate;
                    }
                }
            }
        }

        /// <summary>Every date the pattern gives from the range's start on, in order.</summary>
        private IEnumerable<DateTime> Candidates()
        {
            DateTime start = Range.Start;
            int interval = Pattern.Interval;
            List<KeyValuePair<int, DayOfWeek>> days = Pattern.Days();
            List<int> months = Pattern.Numbers("BYMONTH"), monthDays = Pattern.Numbers("BYMONTHDAY");
            DayOfWeek weekStart = Pattern.Get("WKST") != null ? RecurrencePattern.Day(Pattern.Get("WKST")) : DayOfWeek.Monday;
            // A pattern that matches no date at all stops after this many periods.
            for (int period = 0; period < 100000; period++)
            {
                var dates = new List<DateTime>();
                switch (Pattern.Frequency)
                {
                    case "HOURLY":
                        dates.Add(start.AddHours((double)period * interval));
                        break;
                    case "DAILY":
                        DateTime day = start.AddDays((double)period * interval);
                        if ((days.Count == 0 || days.Any(d => d.Value == day.DayOfWeek)) && (months.Count == 0 || months.Contains(day.Month))
                            && (monthDays.Count == 0 || monthDays.Contains(day.Day)))
                            dates.Add(day);
                        break;
                    case "WEEKLY":
                        DateTime week = start.Date.AddDays(-(((int)start.DayOfWeek - (int)weekStart + 7) % 7) + 7.0 * period * interval);
                        foreach (DayOfWeek weekDay in days.Count > 0 ? days.Select(d => d.Value) : new[] { start.DayOfWeek })
                            dates.Add(week.AddDays(((int)weekDay - (int)weekStart + 7) % 7) + start.TimeOfDay);
                        break;
                    case "MONTHLY":
                        DateTime month = new DateTime(start.Year, start.Month, 1, 0, 0, 0, start.Kind).AddMonths(period * interval);
                        dates.AddRange(MonthDates(month, start, days, monthDays));
                        break;
                    case "YEARLY":
                        foreach (int m in months.Count > 0 ? months : new List<int> { start.Month })
                            dates.AddRange(MonthDates(new DateTime(start.Year + period * interval, m, 1, 0, 0, 0, start.Kind), start, days, monthDays));
                        break;
                }
                foreach (DateTime date in dates.Where(d => d >= start).OrderBy(d => d))
                    yield return date;
            }
        }

        /// <summary>The dates of one month that BYMONTHDAY, or BYDAY with BYSETPOS, or else the start's day pick.</summary>
        private IEnumerable<DateTime> MonthDates(DateTime month, DateTime start, List<KeyValuePair<int, DayOfWeek>> days, List<int> monthDays)
        {
            int length = DateTime.DaysInMonth(month.Year, month.Month);
            var picked = new List<int>();
            if (monthDays.Count > 0)
            {
                picked.AddRange(monthDays.Select(d => d < 0 ? length + d + 1 : d));
            }
            else if (days.Count > 0)
            {
                var all = new List<int>();
                foreach (var entry in days)
                {
                    List<int> matches = Enumerable.Range(1, length).Where(d => month.AddDays(d - 1).DayOfWeek == entry.Value).ToList();
                    if (entry.Key == 0) all.AddRange(matches);
                    else if (Math.Abs(entry.Key) <= matches.Count) all.Add(matches[entry.Key > 0 ? entry.Key - 1 : matches.Count + entry.Key]);
                }
                all.Sort();
                List<int> positions = Pattern.Numbers("BYSETPOS");
                if (positions.Count == 0) picked.AddRange(all);
                foreach (int position in positions)
                    if (Math.Abs(position) <= all.Count && position != 0) picked.Add(all[position > 0 ? position - 1 : all.Count + position]);
            }
            else
            {
                picked.Add(start.Day);
            }
            return picked.Where(d => d >= 1 && d <= length).Distinct().Select(d => month.AddDays(d - 1) + start.TimeOfDay);
        }

        /// <summary>The rule's text; a rule read by TryParse and left unchanged prints the text it was read from.</summary>
        public override string ToString()
        {
            var text = new StringBuilder();
            text.Append("DTSTART:").Append(Range.Start.ToString(DateFormat, CultureInfo.InvariantCulture)).Append("\r\n");
            text.Append("DTEND:").Append(Range.Start.Add(Range.EventDuration).ToString(DateFormat, CultureInfo.InvariantCulture)).Append("\r\n");
            var parts = new List<string>();
            foreach (var part in Pattern.Parts)
            {
                if (part.Key == "COUNT")
                {
                    if (Range.MaxOccurrences != int.MaxValue) parts.Add("COUNT=" + Range.MaxOccurrences.ToString(CultureInfo.InvariantCulture));
                }
                else if (part.Key == "UNTIL")
                {
                    if (Range.RecursUntil != DateTime.MaxValue) parts.Add("UNTIL=" + Range.RecursUntil.ToString(DateFormat, CultureInfo.InvariantCulture));
                }
                else
                {
                    parts.Add(part.Key + "=" + part.Value);
                }
            }
            text.Append("RRULE:").Append(string.Join(";", parts)).Append("\r\n");
            if (HasExceptions)
            {
                text.Append("EXDATE:").Append(string.Join(",", Exceptions.Select(x => x.ToString(DateFormat, CultureInfo.InvariantCulture)))).Append("\r\n");
            }
            return text.ToString();
        }
    }
}
