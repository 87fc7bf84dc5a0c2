/*
 * Holds one bumper schedule entry and stores it in bumper_schedule. An entry is built empty,
 * copied from another entry (Clone uses the copy constructor), or taken from a
 * BrandoMasterSchedule, whose ResourceID becomes BumperID and whose Id becomes MsID. Write inserts
 * a row only when no row has the same msid, start, end and bumperID. It then commits and, when
 * MsID is set, passes the row id to WriteScheduleTag.
 */
using MySql.Data.MySqlClient;
using System;


namespace D2_Service
{
    public class BrandoBumperSchedule : BrandoSchedule
    {
        /// <summary>
        /// Stored as bumperID and used with msid, start and end to find an existing row.
        /// </summary>
        public UInt32? BumperID { get; set; }

        /// <summary>
        /// Id of the master entry; stored as msid and, when set, used for the tag write after
        /// commit.
        /// </summary>
        public int? MsID { get; set; }

        public TimeSpan? TagTime { get; set; }

        public UInt32? ClientID { get; set; }

        /// <summary>
        /// Only BaseTableName is set; every other property stays null.
        /// </summary>
        public BrandoBumperSchedule()
        {
            this.BaseTableName = "bumper";
        }

        /// <summary>
        /// Copies the bumper fields after base(obj) runs; a null obj leaves them null.
        /// </summary>
        public BrandoBumperSchedule(BrandoBumperSchedule obj) : base(obj)
        {
            if (obj  != null)
            {
                this.BumperID = obj.BumperID;
                this.MsID = obj.MsID;
                this.TagTime = obj.TagTime;
                this.ClientID = obj.ClientID;
            }
        }

        /// <summary>
        /// BaseTableName is set even when objMaster is null, in which case the bumper fields stay
        /// null.
        /// </summary>
        public BrandoBumperSchedule(BrandoMasterSchedule objMaster) : base(objMaster)
        {
            this.BaseTableName = "bumper";
            if (objMaster != null)
            {
                this.BumperID = objMaster.ResourceID;
                this.MsID = objMaster.Id;
                this.TagTime = objMaster.TagTime;
                this.ClientID = objMaster.ClientId;
            }
        }

 

        /// <summary>
        /// Returns a separate BrandoBumperSchedule with the same field values, built by the copy
        /// constructor.
        /// </summary>
        public override BrandoSchedule Clone()
        {
            return new BrandoBumperSchedule(this);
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
                        // end<=>@end is MySQL's null-safe equality, so an open-ended entry (End
                        // null) matches its stored row and is not inserted again.
                        cmd.CommandText = "SELECT id FROM bumper_schedule WHERE msid=@msid AND start=@start AND end<=>@end AND bumperID=@bumperID";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@msid", MsID);
                        cmd.Parameters.AddWithValue("@start", Start);
                        cmd.Parameters.AddWithValue("@end", End);
                        cmd.Parameters.AddWithValue("@bumperID", BumperID);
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
                            BLSoft.ErrorLog.Log(BLSoft.ErrorLogType.DEBUG,
                                         string.Format("BrandoBumperSchedule:Write - INSERT INTO bumper_schedule bumperID='{0}' start='{1}' end='{2}' msid='{3}' tagTime='{4}' clientID='{5}'",
                                                         this.BumperID, this.Start, this.End, this.MsID, this.TagTime, this.ClientID));
                            // The column and VALUES lists follow the same order; LastInsertedId on
                            // this command then gives the new row's id.
                            cmd.CommandText = "INSERT INTO " + "bumper_schedule" + " (bumperID, start, end, msid, tagTime, clientID) VALUES ( @bumperID, @start, @end, @msid, @tagTime, @clientID )";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@bumperID", BumperID);
                            cmd.Parameters.AddWithValue("@start", Start);
                            cmd.Parameters.AddWithValue("@end", End);
                            cmd.Parameters.AddWithValue("@msid", MsID);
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
                    // The error is logged and not rethrown; Write gives its caller no sign of
                    // failure.
                    BLSoft.ErrorLog.Log("BrandoBumperSchedule:Write", e);
                }
            }
        }



    }
}
