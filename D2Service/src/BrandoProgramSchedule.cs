using System;
using BLSoft;
using MySql.Data.MySqlClient;

namespace D2_Service
{
    /// <summary>
    /// Class to extend BrandoSchedule for Programs - no recurring
    /// </summary>
    public class BrandoProgramSchedule : BrandoSchedule
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BrandoProgramSchedule"/> class.
        /// </summary>
        public BrandoProgramSchedule()
        {
            // Rows built by this class go to program_schedule, and WriteScheduleTag uses this name
            // to pick program_schedule_tag and program_tag.
            BaseTableName = "program";
        }

        /// <summary>
        /// Copy constructor used by Clone. The base copies Start, End and BaseTableName, so the
        /// table name carries over from the source object.
        /// </summary>
        public BrandoProgramSchedule(BrandoProgramSchedule obj) : base(obj)
        {
            if (obj == null)
                return;

            ChannelID = obj.ChannelID;
            ProgramID = obj.ProgramID;
            Rating = obj.Rating;
            MsID = obj.MsID;
            IsLive = obj.IsLive;
        }

        /// <summary>
        /// Builds a program row from a master schedule entry and keeps its Id as MsID, which ties
        /// the row to that master.
        /// </summary>
        public BrandoProgramSchedule(BrandoMasterSchedule objMaster) : base(objMaster)
        {
            // Set before the null check so the table name is present even when objMaster is null.
            BaseTableName = "program";
            if (objMaster == null)
                return;

            // ResourceChannel is converted to uint only when it has a value, so a master with no
            // channel gives a null ChannelID.
            ChannelID = objMaster.ResourceChannel.HasValue ? Convert.ToUInt32(objMaster.ResourceChannel) : (uint?)null;
            ProgramID = objMaster.ResourceID;
            Rating = objMaster.Rating;
            MsID = objMaster.Id;
            IsLive = objMaster.IsLive;
        }

        /// <summary>
        /// Gets or sets the channel identifier.
        /// </summary>
        /// <value>The channel identifier.</value>
        public uint? ChannelID { get; set; }
        /// <summary>
        /// Gets or sets the program identifier.
        /// </summary>
        /// <value>The program identifier.</value>
        public uint? ProgramID { get; set; }
        /// <summary>
        /// Gets or sets the TV Rating.
        /// </summary>
        /// <value>The rating.</value>
        public string Rating { get; set; }
        /// <summary>
        /// Gets or sets the master schedule ID.
        /// </summary>
        public int? MsID { get; set; }
        /// <summary>
        /// Gets or sets is live program.
        /// </summary>
        public int IsLive { get; set; }

        /// <summary>
        /// Clones the object
        /// </summary>
        /// <returns>Cloned object</returns>
        public override BrandoSchedule Clone()
        {
            return new BrandoProgramSchedule(this);
        }

        /// <summary>
        /// Writes the specified connection.
        /// </summary>
        /// <param name="connection">The connection.</param>
        public override void Write(MySqlConnection connection)
        {
            if (connection == null)
                return;

            // The existence check and the insert run in one transaction, so a failure in either
            // step rolls both back.
            using (MySqlTransaction dbTrans = connection.BeginTransaction())
            {
                try
                {
                    using (MySqlCommand sqlCommand = new MySqlCommand())
                    {
                        sqlCommand.CommandType = System.Data.CommandType.Text;
                        sqlCommand.Connection = connection;

                        // Starts true so that a null reader counts as a missing row and leads to
                        // an insert.
                        bool rowDoesntExist = true;

                        // A row counts as already written only when msid, channel, start, end and
                        // program all match, so the same occurrence is stored once. end<=>@end is
                        // null-safe, so an open-ended occurrence matches its stored row too.
                        sqlCommand.CommandText = "SELECT id FROM program_schedule WHERE msid=@msid AND channelid=@channelid AND start=@start AND end<=>@end AND programID=@programID";
                        sqlCommand.Parameters.Clear();
                        sqlCommand.Parameters.AddWithValue("@msid", MsID);
                        sqlCommand.Parameters.AddWithValue("@channelid", ChannelID);
                        sqlCommand.Parameters.AddWithValue("@start", Start);
                        sqlCommand.Parameters.AddWithValue("@end", End);
                        sqlCommand.Parameters.AddWithValue("@programID", ProgramID);

                        using (MySqlDataReader idReader = sqlCommand.ExecuteReader())
                        {
                            if (idReader != null)
                                rowDoesntExist = !idReader.HasRows;
                        }

                        // When a matching row exists, nothing is written and the transaction
                        // commits with no change.
                        if (rowDoesntExist)
                        {
                            ErrorLog.Log(ErrorLogType.Info, 
                                $"BrandoProgramSchedule:Write - INSERT INTO program_schedule ChannelID='{ChannelID}' start='{Start}' end='{End}' programID='{ProgramID}' rating='{Rating}' msid='{MsID}' isLive='{IsLive}'");
                            
                            sqlCommand.CommandText = "INSERT INTO program_schedule (channelid, start, end, programID, rating, msid, isLive) VALUES (@channelid, @start, @end, @programID, @rating, @msid, @isLive )";
                            // The select parameters are cleared because the same command object is
                            // reused for the insert.
                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.AddWithValue("@channelid", ChannelID);
                            sqlCommand.Parameters.AddWithValue("@start", Start);
                            sqlCommand.Parameters.AddWithValue("@end", End);
                            sqlCommand.Parameters.AddWithValue("@programID", ProgramID);
                            sqlCommand.Parameters.AddWithValue("@rating", Rating);
                            sqlCommand.Parameters.AddWithValue("@msid", MsID);
                            sqlCommand.Parameters.AddWithValue("@isLive", IsLive);
                            sqlCommand.ExecuteNonQuery();
                        }
                    }
                    dbTrans.Commit();
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, so the caller gets no signal that the
                    // write failed.
                    dbTrans.Rollback();
                    ErrorLog.Log(ErrorLogType.Error, $"BrandoProgramSchedule:Write - Error: {ex.Message}");
                }
            }
        }
    }
}
