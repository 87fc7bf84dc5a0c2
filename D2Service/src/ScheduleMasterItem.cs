/*
 * Base master entry: an id plus optional start and end times, with Duration null unless both are
 * set.
 */
using System;

namespace D2_Service
{
    class ScheduleMasterItem
    {
        public int Id { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        /// <summary>
        /// Example: 20:00 to 21:30 gives 1:30; an end before the start gives a negative span.
        /// </summary>
        public TimeSpan? Duration
        {
            get
            {
                if (EndTime == null || StartTime == null) { return null; }
                return EndTime - StartTime;
            }
        }
    }
}
