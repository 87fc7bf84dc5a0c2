/*
 * Represents one concrete row of program_schedule. It is built either from a master entry, copying
 * its channel, program, episode, rating, live flag and house id and taking the master's Id as
 * MsID, or by copying another row, which is how Clone works. Start and End come from the base
 * class. Write first searches for a row with the same master, channel, start, end and program, and
 * inserts only if there is none. Any database error is logged and swallowed, so a caller looping
 * over occurrences goes on to the next one.
 */
using BLSoft;
using MySql.Data.MySqlClient;
using System;

namespace D2_Service
{
    class ProgramScheduleItem : ScheduleItem
    {
        public uint? ChannelID { get; set; } = null;
        public uint? ProgramID { get; set; } = null;
        public uint? EpisodeID { get; set; } = null;
        public uint? RatingID { get; set; } = null;
        /// <summary>
        /// Defaults to 0 rather than null; it holds the master's Id and is part of both the
        /// existence check and the insert.
        /// </summary>
        public int? MsID { get; set; } = 0;
        public int IsLive { get; set; } = 0;
        public string HouseID { get; set; }

        /// <summary>
        /// Leaves Start and End null and MsID at 0.
        /// </summary>
        public ProgramScheduleItem()
        {
        }

        /// <summary>
        /// The base constructor copies Start and End; a null source leaves every field at its
        /// default.
        /// </summary>
        public ProgramScheduleItem(ProgramScheduleItem obj) : base(obj)
        {
            if (obj != null)
            {
                ChannelID = obj.ChannelID;
                ProgramID = obj.ProgramID;
                EpisodeID = obj.EpisodeID;
                RatingID = obj.RatingID;
                MsID = obj.MsID;
                IsLive = obj.IsLive;
                HouseID = obj.HouseID;
            }
        }

        /// <summary>
        /// MsID takes the master's Id, which links each written row back to its master.
        /// </summary>
        internal ProgramScheduleItem(ProgramScheduleMasterItem objMaster): base(objMaster)
        {
            if (objMaster != null)
            {
                ChannelID = objMaster.ChannelID;
                ProgramID = objMaster.ProgramID;
                EpisodeID = objMaster.EpisodeID;
                RatingID = objMaster.RatingID;
                MsID = objMaster.Id;
                IsLive = objMaster.IsLive;
                HouseID = objMaster.HouseID;
            }
        }

        /// <summary>
        /// Returns an independent item of the same type, so the extender can set Start and End on
        /// it without altering the template.
        /// </summary>
        internal override ScheduleItem Clone()
        {
            return new ProgramScheduleItem(this);
        }

        /// <summary>
        /// A null connection returns without writing or logging.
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
                    // Stays true if the reader is null, in which case the row is inserted.
                    bool noItem = true;
                    // <=> is MySQL's null-safe equality: a master without a channel, end or program
                    // matches the row it wrote before instead of writing it again.
                    cmd.CommandText = "SELECT id FROM program_schedule WHERE msid=@msid AND channelid<=>@channelid AND start=@start AND end<=>@end AND programID<=>@programID";
                    cmd.Parameters.Clear();
                    // EpisodeID, RatingID, IsLive and HouseID are not part of the match, so a row
                    // differing only in those counts as existing and is left as it is.
                    cmd.Parameters.AddWithValue("@msid", MsID);
                    cmd.Parameters.AddWithValue("@channelid", ChannelID);
                    cmd.Parameters.AddWithValue("@start", Start);
                    cmd.Parameters.AddWithValue("@end", End);
                    cmd.Parameters.AddWithValue("@programID", ProgramID);
                    
                    // The reader is closed before the same command runs the insert, since a MySQL
                    // connection allows only one open reader.
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader != null)
                        {
                            noItem = !reader.HasRows;
                        }
                    }
                    if (noItem)
                    {
                        ErrorLog.Log(ErrorLogType.Trace, string.Format("ProgramSchedule:Write - INSERT INTO program_schedule ChannelID='{0}' start='{1}' end='{2}' programID='{3}' episodeID= '{4}' ratingID='{5}' msID='{6}' isLive='{7}'",
                            ChannelID, Start, End, ProgramID, EpisodeID, RatingID, MsID, IsLive));

                        cmd.CommandText = "INSERT INTO program_schedule (channelID, start, end, programID, episodeID, ratingID, msID, isLive, houseID) "
                                            + "VALUES (@channelid, @start, @end, @programId, @episodeId, @ratingId, @msid, @isLive, @houseid )";
                        // Cleared so that the select's parameters do not carry over to the insert.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@channelid", ChannelID);
                        cmd.Parameters.AddWithValue("@start", Start);
                        cmd.Parameters.AddWithValue("@end", End);
                        cmd.Parameters.AddWithValue("@programId", ProgramID);
                        cmd.Parameters.AddWithValue("@episodeId", EpisodeID);
                        cmd.Parameters.AddWithValue("@ratingId", RatingID);
                        cmd.Parameters.AddWithValue("@isLive", IsLive);
                        cmd.Parameters.AddWithValue("@msid", MsID);
                        cmd.Parameters.AddWithValue("@houseid", HouseID);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log("ProgramSchedule:Write", ex);
            }
        }
    }
}
