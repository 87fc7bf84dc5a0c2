/*
 * Represents one concrete row of sponsor_spot_schedule. It is built from a master, copying spot
 * and sponsor and taking the master's Id as MsID, or from another row, which is how Clone copies
 * it. Write looks for a row with the same master, start, spot and sponsor and inserts only when
 * none exists. Errors are logged and swallowed.
 */
using BLSoft;
using MySql.Data.MySqlClient;
using System;

namespace D2_Service
{
    class SponsorSpotScheduleItem : ScheduleItem
    {
        public uint? SpotID { get; set; } = null;
        public uint? SponsorID { get; set; } = null;
        /// <summary>
        /// Defaults to 0, not null; set from the master's Id and used in both the lookup and the
        /// insert.
        /// </summary>
        public int? MsID { get; set; } = 0;

        /// <summary>
        /// Leaves Start and End null and MsID at 0.
        /// </summary>
        public SponsorSpotScheduleItem()
        {
        }

        /// <summary>
        /// The base constructor copies Start and End; a null source keeps the defaults.
        /// </summary>
        internal SponsorSpotScheduleItem(SponsorSpotScheduleItem obj) : base(obj)
        {
            if (obj != null)
            {
                SpotID = obj.SpotID;
                SponsorID = obj.SponsorID;
                MsID = obj.MsID;
            }
        }

        internal SponsorSpotScheduleItem(SponsorSpotScheduleMasterItem objMaster) : base(objMaster)
        {
            if (objMaster != null)
            {
                SpotID = objMaster.SpotID;
                SponsorID = objMaster.SponsorID;
                MsID = objMaster.Id;
            }
        }

        /// <summary>
        /// Gives the extender a separate item to change Start and End on.
        /// </summary>
        internal override ScheduleItem Clone()
        {
            return new SponsorSpotScheduleItem(this);
        }

        /// <summary>
        /// A null connection returns without any write or log.
        /// </summary>
        internal override void Write(MySqlConnection connection)
        {
            if (connection == null)
            {
                return;
            }

            try
            {
                using (MySqlCommand cmd = new MySqlCommand())
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Connection = connection;
                    bool noItem = true;
                    // <=> is MySQL's null-safe equality, so a master without a spot or sponsor
                    // matches the row it wrote before.
                    cmd.CommandText = "SELECT id FROM sponsor_spot_schedule WHERE msid=@msID AND start=@start AND spotID<=>@spotID AND sponsorID<=>@sponsorID";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@msID", MsID);
                    cmd.Parameters.AddWithValue("@spotID", SpotID);
                    cmd.Parameters.AddWithValue("@start", Start);
                    cmd.Parameters.AddWithValue("@sponsorID", SponsorID);

                    // Closed before the insert reuses the command, since a MySQL connection allows
                    // only one open reader.
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader != null)
                        {
                            noItem = !reader.HasRows;
                        }
                    }
                    if (noItem)
                    {
                        ErrorLog.Log(ErrorLogType.Trace, string.Format("SponsorSpotSchedule:Write - INSERT INTO sponsor_spot_schedule SpotID='{0}' SponsorID='{1}' start='{2}' end='{3}' msID='{4}'",
                            SpotID, SponsorID, Start, End, MsID));

                        cmd.CommandText = "INSERT INTO sponsor_spot_schedule (spotID, sponsorID, start, end, msID) VALUES (@spotID, @sponsorID, @start, @end, @msid )";
                        // Cleared so the select's parameters do not carry over.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@spotID", SpotID);
                        cmd.Parameters.AddWithValue("@sponsorID", SponsorID);
                        cmd.Parameters.AddWithValue("@start", Start);
                        cmd.Parameters.AddWithValue("@end", End);
                        cmd.Parameters.AddWithValue("@msid", MsID);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log("SponsorSpotSchedule:Write", ex);
            }
        }
    }
}
