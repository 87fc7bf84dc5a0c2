/*
 * Master entry for a recurring sponsor spot: spot and sponsor ids plus a rule string.
 */
using RecurringRuleParser;

namespace D2_Service
{
    class SponsorSpotScheduleMasterItem : ScheduleMasterItem
    {
        public uint? SpotID { get; set; } = null;
        public uint? SponsorID { get; set; } = null;
        public string RecurrenceRule { get; set; }

    }
}
