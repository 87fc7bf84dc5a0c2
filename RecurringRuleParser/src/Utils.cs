/*
 * Holds the enums that classify a parsed rule's end condition and frequency, each member labelled
 * with a Description attribute. It also holds generic Min and Max helpers built on the default
 * comparer, which RecurringItem uses for dates.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace RecurringRuleParser
{
    public enum RecurringType
    {
        [Description("None")]
        None,
        [Description("Infinite")]
        Infinite,
        [Description("Count")]
        Count,
        [Description("Until Date")]
        UntilDate
    }

    public enum RecurringFrequency
    {
        [Description("Unknown")]
        Unknown = 0,
        [Description("Hourly")]
        Hourly,
        [Description("Daily")]
        Daily,
        [Description("Weekly")]
        Weekly,
        [Description("Monthly")]
        Monthly,
        [Description("Yearly")]
        Yearly
    }

    public class Utils
    {
        /// <summary>
        /// On a tie the first argument is returned, and Max does the same.
        /// </summary>
        public static T Min<T>(T first, T second)
        {
            if (Comparer<T>.Default.Compare(first, second) <= 0)
            {
                return first;
            }

            return second;
        }

        public static T Max<T>(T first, T second)
        {
            if (Comparer<T>.Default.Compare(first, second) >= 0)
            {
                return first;
            }

            return second;
        }
    }
}
