/*
 * Holds one lower third schedule entry and stores it in lower3rd_schedule. An entry is built
 * empty, copied from another entry (Clone uses the copy constructor), or taken from a
 * BrandoMasterSchedule. In that case ResourceID becomes Lower3rdID, Id becomes MsID, and the
 * resource type decides EndOfSegment. Write inserts only when no row has the same msid, start, end
 * and lower3rdID. It then commits and, when MsID is set, hands the row id to WriteScheduleTag.
 */
using MySql.Data.MySqlClient;
using System;
using BLSoft;


namespace D2_Service
{
    public class BrandoLower3rdSchedule : BrandoSchedule
    {
        /// <summary>
        /// Stored as lower3rdID and used with msid, start and end to find an existing row.
        /// </summary>
        public UInt32? Lower3rdID { get; set; }

        /// <summary>
        /// Id of the master entry; stored as msid and, when set, used for the tag write after
        /// commit.
        /// </summary>
        public int? MsID { get; set; }

        /// <summary>
        /// Stored as endOfSegment. Unlike the nullable fields it defaults to false.
        /// </summary>
        public bool EndOfSegment { get; set; }

		public UInt32? ClientID { get; set; }

        public TimeSpan? TagTime { get; set; }

        /// <summary>
        /// Sets BaseTableName and EndOfSegment = false; the nullable properties stay null.
        /// </summary>
        public BrandoLower3rdSchedule()
        {
            this.BaseTableName = "lower3rd";
            this.EndOfSegment = false;
        }

        /// <summary>
        /// Copies the lower third fields after base(obj) runs; a null obj leaves them at their
        /// defaults.
        /// </summary>
        public BrandoLower3rdSchedule(BrandoLower3rdSchedule obj) : base(obj)
        {
            if (obj  != null)
            {
                this.Lower3rdID = obj.Lower3rdID;
                this.MsID = obj.MsID;
                this.EndOfSegment = obj.EndOfSegment;
				this.ClientID = obj.ClientID;
                this.TagTime = obj.TagTime;
            }
        }

        /// <summary>
        /// BaseTableName is set even when objMaster is null, and this constructor does not itself
        /// set EndOfSegment.
        /// </summary>
        public BrandoLower3rdSchedule(BrandoMasterSchedule objMaster) : base(objMaster)
        {
            this.BaseTableName = "lower3rd";
            if (objMaster != null)
            {
                this.Lower3rdID = objMaster.ResourceID;
                this.MsID = objMaster.Id;
                // True only for the Lower3rdTails resource type. A master whose ResourceTypeID is
                // null throws InvalidOperationException here.
                this.EndOfSegment = objMaster.ResourceTypeID.Value == (int)BrandoResourceType.Lower3rdTails;
                this.ClientID = objMaster.ClientId;
                this.TagTime = objMaster.TagTime;
            }
        }

        /// <summary>
        /// Returns a separate BrandoLower3rdSchedule with the same field values, built by the copy
        /// constructor.
        /// </summary>
        public override BrandoSchedule Clone()
        {
            return new BrandoLower3rdSchedule(this);
        }

        public override void Write(MySqlConnection connection)
        {
            // A null connection writes nothing. BeginTransaction runs outside the try, so its
            // exceptions reach the caller instead of the log.
            if (connection == null) return;
            using (var transaction = connection.BeginTransaction())
            {
                bool committed = false;
                try
                {
                    // Stays -1 when a matching row already exists, and -1 is then the id
                    // WriteScheduleTag receives.
                    var id = -1L;
                    using (MySqlCommand cmd = new MySqlCommand())
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.Connection = connection;

                        bool insert = true;
                        // With End null, "end=@end" would compare NULL = NULL, which SQL never
                        // treats as true, so ISNULL(end) is used to match a stored open-ended row.
                        // The @end parameter is still added but goes unused.
                        cmd.CommandText = string.Format("SELECT id FROM lower3rd_schedule WHERE msid=@msid AND start=@start AND {0} AND lower3rdID=@lower3rdID",
                                                        this.End.HasValue ? "end=@end" : "ISNULL(end)");
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@msid", MsID);
                        cmd.Parameters.AddWithValue("@start", Start);
                        cmd.Parameters.AddWithValue("@end", End);
                        cmd.Parameters.AddWithValue("@lower3rdID", Lower3rdID);
                        using (MySqlDataReader RDR = cmd.ExecuteReader())
                        {
                            if (RDR != null)
                            {
                                // One or more matching rows cancel the insert.
                                insert = !RDR.HasRows;
                            }
                        }
                        if (insert)
                        {
                            ErrorLog.Log(ErrorLogType.DEBUG,
                                         string.Format("BrandoLower3rdSchedule:Write - INSERT INTO lower3rd_schedule Lower3rdID='{0}' start='{1}' end='{2}' msid='{3}' EndOfSegment='{4}' tagTime='{5}' clientID='{6}'",
                                                         this.Lower3rdID, this.Start, this.End, this.MsID, this.EndOfSegment, this.TagTime, this.ClientID));
                            // The column and VALUES lists follow the same order; LastInsertedId on
                            // this command then gives the new row's id.
                            cmd.CommandText = "INSERT INTO " + "lower3rd_schedule" + " (lower3rdID, start, end, msid, endOfSegment, tagTime, clientID) VALUES (@lower3rdID, @start, @end, @msid, @endOfSegment, @tagTime, @clientID )";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@lower3rdID", Lower3rdID);
                            cmd.Parameters.AddWithValue("@start", Start);
                            cmd.Parameters.AddWithValue("@end", End);
                            cmd.Parameters.AddWithValue("@msid", MsID);
                            cmd.Parameters.AddWithValue("@endOfSegment", EndOfSegment);
                            cmd.Parameters.AddWithValue("@tagTime", TagTime);
                            cmd.Parameters.AddWithValue("@clientID", ClientID);
                            cmd.ExecuteNonQuery();
                            id = cmd.LastInsertedId;
                        }
                    }
                    // Commit comes first, so the schedule row stays stored even if the tag write
                    // after it fails.
                    transaction.Commit();
                    committed = true;
                    if (MsID.HasValue)
                    {
                        WriteScheduleTag(connection, id, MsID.Value);
                    }
                }
                catch (Exception e)
                {
                    // The catch also sees exceptions from the tag write, which comes after Commit;
                    // a committed transaction is not rolled back, so that error is logged too.
                    if (!committed) transaction.Rollback();
                    // Only the message is logged, with no stack trace, and nothing is rethrown.
                    ErrorLog.Log(ErrorLogType.ERROR, string.Format("BrandoLower3rdSchedule:Write - Error: {0}", e.Message));
                }
            }
        }
    }
}
