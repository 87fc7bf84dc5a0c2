/*
 * Master entry for a recurring program: program-related ids, a live flag and a rule string on top
 * of the base id and times.
 */
namespace D2_Service
{
    class ProgramScheduleMasterItem : ScheduleMasterItem
    {
        public string RecurrenceRule { get; set; }
        public uint? ChannelID { get; set; } = null;
        public uint? ProgramID { get; set; } = null;
        public uint? EpisodeID { get; set; } = null;
        public uint? RatingID { get; set; } = null;
        public int IsLive { get; set; } = 0;
        public string HouseID { get; set; } = null;

    }
}
