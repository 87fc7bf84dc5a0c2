namespace D2_Service
{
    /// <summary>
    /// Extension class for named asset schedules that adds fields from
    /// named_asset_schedule_master table
    /// </summary>
    internal class NamedAssetScheduleMasterItem : ScheduleMasterItem
    {
        #region Properties / Fields

        /// <summary>
        /// Gets or sets the channel identifier.
        /// </summary>
        public uint? ChannelID { get; set; }
        /// <summary>
        /// Gets or sets the named asset identifier.
        /// </summary>
        public uint? NamedAssetID { get; set; }
        /// <summary>
        /// Gets or sets the recurrence rule.
        /// </summary>
        public string RecurrenceRule { get; set; }
        /// <summary>
        /// Gets or sets the recon key.
        /// </summary>
        public string ReconKey { get; set; }

        #endregion Properties / Fields
    }
}
