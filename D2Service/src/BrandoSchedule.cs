/*
 * Abstract base for schedule rows that carry a nullable start and end and a table-name prefix.
 * Derived types fill it from a master schedule or copy another instance, and they supply Clone and
 * Write. WriteScheduleTag copies a master schedule's tags into the tag table of the derived type,
 * so BaseTableName must be set before it runs.
 */
using System;
using BLSoft;
using MySql.Data.MySqlClient;

namespace D2_Service
{
    public abstract class BrandoSchedule
    {
        protected BrandoSchedule()
        {
        }

        /// <summary>
        /// Copies Start, End and BaseTableName; a null source leaves all three unset.
        /// </summary>
        protected BrandoSchedule(BrandoSchedule obj)
        {
            if (obj == null)
                return;

            Start = obj.Start;
            End = obj.End;
            BaseTableName = obj.BaseTableName;
        }

        /// <summary>
        /// Takes only the start and end times from the master; BaseTableName is not set here, so a
        /// derived constructor has to assign it.
        /// </summary>
        protected BrandoSchedule(BrandoMasterSchedule objMaster)
        {
            if (objMaster == null)
                return;

            Start = objMaster.StartTime;
            End = objMaster.EndTime;
        }

        /// <summary>
        /// Gets or sets the start.
        /// </summary>
        /// <value>The start.</value>
        public DateTime? Start { get; set; }
        /// <summary>
        /// Gets or sets the end.
        /// </summary>
        /// <value>The end.</value>
        public DateTime? End { get; set; }
        /// <summary>
        /// Prefix for the table names built in WriteScheduleTag; with "program" the tags go to
        /// program_schedule_tag and are looked up in program_tag.
        /// </summary>
        protected internal string BaseTableName { get; set; }

        /// <summary>
        /// When overriden in the derived class clones the object
        /// </summary>
        /// <returns></returns>
        public abstract BrandoSchedule Clone();

        /// <summary>
        /// Writes this object to the database.
        /// </summary>
        /// <param name="connection"></param>
        public abstract void Write(MySqlConnection connection);

        /// <summary>
        /// Writes the schedule tag.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="scheduleID">The schedule identifier.</param>
        /// <param name="msID">The ms identifier.</param>
        protected void WriteScheduleTag(MySqlConnection connection, long scheduleID, int msID)
        {
            // An empty prefix would build a name like _schedule_tag, and a negative scheduleID
            // stands for no row, so either one skips the write.
            if (connection == null || string.IsNullOrEmpty(BaseTableName) || scheduleID < 0L)
                return;

            using (MySqlTransaction dbTrans = connection.BeginTransaction())
            {
                try
                {
                    using (MySqlCommand sqlCommand = new MySqlCommand())
                    {
                        sqlCommand.CommandType = System.Data.CommandType.Text;
                        sqlCommand.Connection = connection;
                        
                        // Each master_schedule_tag row of the master is joined to the type's tag
                        // table on tagID, taking key and type from that table and value from the
                        // master row; a tag with no match there is not copied.
                        sqlCommand.CommandText =
                            $"INSERT INTO {BaseTableName}_schedule_tag (`scheduleID`, `tagID`, `key`, `value`, `type`) " +
                            $"SELECT @scheduleId, m.`tagID`, t.`key`, m.`value`, t.`type` FROM master_schedule_tag m, {BaseTableName}_tag t " +
                            "WHERE m.`scheduleID` = @msid AND m.`tagID` = t.`ID`";
    
                        sqlCommand.Parameters.Clear();
                        sqlCommand.Parameters.AddWithValue("@scheduleId", scheduleID);
                        sqlCommand.Parameters.AddWithValue("@msid", msID);
                        sqlCommand.ExecuteNonQuery();
                    }
                    dbTrans.Commit();
                }
                catch (Exception ex)
                {
                    // The insert has its own transaction, so a failure copies no tags at all; the
                    // error is logged and not rethrown.
                    dbTrans.Rollback();
                    ErrorLog.Log(ErrorLogType.Error, "BrandoSchedule: WriteScheduleTag", "Error Writing " + BaseTableName + "_schedule_tag : " + ex.Message);
                }
            }
        }
    }
}
