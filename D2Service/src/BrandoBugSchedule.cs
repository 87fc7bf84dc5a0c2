/*
 * Holds one bug schedule entry and stores it in bug_schedule. An entry is built empty, copied from
 * another entry (Clone goes through the copy constructor), or taken from a BrandoMasterSchedule,
 * whose ResourceID becomes BugID and whose Id becomes MsID. Write looks for a row with the same
 * msid, start, end and bugID and inserts only when none exists. It then commits and, when MsID is
 * set, passes the row id to WriteScheduleTag.
 */
using MySql.Data.MySqlClient;
using System;


namespace D2_Service
{
    public class BrandoBugSchedule : BrandoSchedule
    {
        /// <summary>
        /// Stored as bugID, and one of the four values that decide whether a matching row already
        /// exists.
        /// </summary>
        public UInt32? BugID { get; set; }

        /// <summary>
        /// Id of the master entry this one came from; stored as msid and, when set, used for the
        /// tag write after commit.
        /// </summary>
        public int? MsID { get; set; }

        public TimeSpan? TagTime { get; set; }

        /// <summary>
        /// Stored as countDownTo; the bumper and lower third entries write no such column.
        /// </summary>
        public DateTime? CountDownTo { get; set; }

        public UInt32? ClientID { get; set; }

        /// <summary>
        /// Only BaseTableName is set; every other property stays null.
        /// </summary>
        public BrandoBugSchedule()
        {
            this.BaseTableName = "bug";
        }

        /// <summary>
        /// Copies the bug fields after base(obj) runs; a null obj leaves them null.
        /// </summary>
        public BrandoBugSchedule(BrandoBugSchedule obj) : base(obj)
        {
            if (obj != null)
            {
                this.BugID = obj.BugID;
                this.MsID = obj.MsID;
                this.TagTime = obj.TagTime;
                this.CountDownTo = obj.CountDownTo;
                this.ClientID = obj.ClientID;
            }
        }

        /// <summary>
        /// BaseTableName is set here even when objMaster is null, in which case the bug fields stay
        /// null.
        /// </summary>
        public BrandoBugSchedule(BrandoMasterSchedule objMaster) : base(objMaster)
        {
            this.BaseTableName = "bug";
            if (objMaster != null)
            {
                this.BugID = objMaster.ResourceID;
                this.MsID = objMaster.Id;
                this.TagTime = objMaster.TagTime;
                this.CountDownTo = objMaster.CountdownTo;
                this.ClientID = objMaster.ClientId;
            }
        }

 

        /// <summary>
        /// Returns a separate BrandoBugSchedule with the same field values, built by the copy
        /// constructor.
        /// </summary>
        public override BrandoSchedule Clone()
        {
            return new BrandoBugSchedule(this);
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
                        cmd.CommandText = "SELECT id FROM bug_schedule WHERE msid=@msid AND start=@start AND end<=>@end AND bugID=@bugID";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@msid", MsID);
                        cmd.Parameters.AddWithValue("@start", Start);
                        cmd.Parameters.AddWithValue("@end", End);
                        cmd.Parameters.AddWithValue("@bugID", BugID);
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
                                         string.Format("BrandoBugSchedule:Write - INSERT INTO bug_schedule bugID='{0}' start='{1}' end='{2}' msid='{3}' tagTime='{4}' countDownTo='{5}' clientID='{6}'",
                                                         this.BugID, this.Start, this.End, this.MsID, this.TagTime, this.CountDownTo, this.ClientID));
                            // The column list and the VALUES list follow the same order;
                            // LastInsertedId on this command then gives the new row's id.
                            cmd.CommandText = "INSERT INTO " + "bug_schedule" + " (bugID, start, end, msid, tagTime, countDownTo, clientID) VALUES ( @bugID, @start, @end, @msid, @tagTime, @countDownTo, @clientID )";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@bugID", BugID);
                            cmd.Parameters.AddWithValue("@start", Start);
                            cmd.Parameters.AddWithValue("@end", End);
                            cmd.Parameters.AddWithValue("@msid", MsID);
                            cmd.Parameters.AddWithValue("@tagTime", TagTime);
                            cmd.Parameters.AddWithValue("@countDownTo", CountDownTo);
                            cmd.Parameters.AddWithValue("@clientID", ClientID);
                            cmd.ExecuteNonQuery();
                            id = cmd.LastInsertedId;
                        }
                    }
                    // Commit comes before the tag write, so the schedule row stays stored even if
                    // WriteScheduleTag fails.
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
                    // The error is logged and not rethrown, so the caller of Write does not learn
                    // whether the row was stored.
                    BLSoft.ErrorLog.Log("BrandoBugSchedule:Write", e);
                }
            }  
        }

 


    }
}
