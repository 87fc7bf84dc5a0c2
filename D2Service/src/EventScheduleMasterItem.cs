using System;

namespace D2_Service
{
    /// <summary>
    /// Extension class for event schedules that adds fields from
    /// event_schedule_master table
    /// </summary>
    internal class EventScheduleMasterItem : ScheduleMasterItem
    {
        #region Properties / Fields

        /// <summary>
        /// Gets or sets the on air start time.
        /// </summary>
        public DateTime? OnAirStartTime { get; set; }
        /// <summary>
        /// Gets or sets the recurrence rule.
        /// </summary>
        public string RecurrenceRule { get; set; }

        #endregion Properties / Fields
    }
}
