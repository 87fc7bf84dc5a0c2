using System;
using BLSoft;
using MySql.Data.MySqlClient;

namespace D2_Service
{
    /// <summary>
    /// Named Asset schedule item class
    /// </summary>
    internal class NamedAssetScheduleItem : ScheduleItem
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
        /// Gets or sets the recon key.
        /// </summary>
        public string ReconKey { get; set; }
        /// <summary>
        /// Gets or sets the ms identifier.
        /// </summary>
        public int? MsID { get; set; }

        #endregion Properties / Fields
        #region Class Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="NamedAssetScheduleItem"/> class.
        /// </summary>
        public NamedAssetScheduleItem()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NamedAssetScheduleItem"/> class.
        /// </summary>
        /// <param name="obj">The object.</param>
        internal NamedAssetScheduleItem(NamedAssetScheduleItem obj) : base(obj)
        {
            // A null source leaves the new item at its default values.
            if (obj == null)
                return;

            ChannelID = obj.ChannelID;
            NamedAssetID = obj.NamedAssetID;
            ReconKey = obj.ReconKey;
            MsID = obj.MsID;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NamedAssetScheduleItem"/> class.
        /// </summary>
        /// <param name="objMaster">The object master.</param>
        internal NamedAssetScheduleItem(NamedAssetScheduleMasterItem objMaster) : base(objMaster)
        {
            if (objMaster == null)
                return;

            ChannelID = objMaster.ChannelID;
            NamedAssetID = objMaster.NamedAssetID;
            ReconKey = objMaster.ReconKey;
            // The master's Id becomes MsID, which links each stored row back to its master.
            MsID = objMaster.Id;
        }

        /// <summary>
        /// Clones this object and returns the clone.
        /// </summary>
        /// <returns>ScheduleItem.</returns>
        internal override ScheduleItem Clone()
        {
            return new NamedAssetScheduleItem(this);
        }

        /// <summary>
        /// Writes the item in the supplied database connection.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        internal override void Write(MySqlConnection connection)
        {
            if (connection == null)
                return;

            try
            {
                using (MySqlCommand sqlCommand = new MySqlCommand())
                {
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.Connection = connection;

                    // Starts true so that a null reader counts as a missing row and leads to an
                    // insert.
                    bool rowDoesntExist = true;

                    // A row counts as stored when master, channel, start and named asset all
                    // match, null-safe (<=>) where the master may leave one out. End and reconKey
                    // are not compared.
                    sqlCommand.CommandText = "SELECT id FROM named_asset_schedule WHERE msid=@msid AND channelid<=>@channelid AND start=@start AND namedAssetID<=>@namedAssetID";
                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.AddWithValue("@msid", MsID);
                    sqlCommand.Parameters.AddWithValue("@channelid", ChannelID);
                    sqlCommand.Parameters.AddWithValue("@start", Start);
                    sqlCommand.Parameters.AddWithValue("@namedAssetID", NamedAssetID);

                    using (MySqlDataReader idReader = sqlCommand.ExecuteReader())
                    {
                        if (idReader != null)
                            rowDoesntExist = !idReader.HasRows;
                    }

                    // The existence check and the insert have no transaction around them. Errors
                    // are only logged and not rethrown.
                    if (rowDoesntExist)
                    {
                        ErrorLog.Log(ErrorLogType.Info, 
                            $"NamedAssetSchedule:Write - INSERT INTO named_asset_schedule ChannelID='{ChannelID}' start='{Start}' end='{End}' namedAssetID='{NamedAssetID}' reconKey= '{ReconKey}' msID='{MsID}'");
                        
                        sqlCommand.CommandText =
                            "INSERT INTO named_asset_schedule (channelID, start, end, namedAssetID, reconKey, msID) VALUES (@channelid, @start, @end, @namedAssetId, @reconKey, @msid )";
                        // The command object is reused from the check, so the parameters are
                        // cleared before the insert.
                        sqlCommand.Parameters.Clear();
                        sqlCommand.Parameters.AddWithValue("@channelid", ChannelID);
                        sqlCommand.Parameters.AddWithValue("@start", Start);
                        sqlCommand.Parameters.AddWithValue("@end", End);
                        sqlCommand.Parameters.AddWithValue("@namedAssetId", NamedAssetID);
                        sqlCommand.Parameters.AddWithValue("@reconKey", ReconKey);
                        sqlCommand.Parameters.AddWithValue("@msid", MsID);
                        sqlCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log("NamedAssetSchedule:Write", ex);
            }
        }

        #endregion Class Methods
    }
}
