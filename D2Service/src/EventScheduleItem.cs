using System;
using BLSoft;
using MySql.Data.MySqlClient;

namespace D2_Service
{
    /// <summary>
    /// Event schedule item class
    /// </summary>
    internal class EventScheduleItem : ScheduleItem
    {
        #region Properties / Fields

        /// <summary>
        /// Gets or sets the master schedule ID
        /// </summary>
        public int? MsID { get; set; }
        /// <summary>
        /// Gets or sets the on air start time.
        /// </summary>
        public DateTime? OnAirStart { get; set; }

        #endregion Properties / Fields
        #region Class Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="EventScheduleItem"/> class.
        /// </summary>
        public EventScheduleItem()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventScheduleItem"/> class.
        /// </summary>
        /// <param name="obj">The object.</param>
        internal EventScheduleItem(EventScheduleItem obj) : base(obj)
        {
            // A null source leaves the new item at its default values.
            if (obj == null)
                return;

            MsID = obj.MsID;
            OnAirStart = obj.OnAirStart;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventScheduleItem"/> class.
        /// </summary>
        /// <param name="objMaster">The object master.</param>
        internal EventScheduleItem(EventScheduleMasterItem objMaster) : base(objMaster)
        {
            if (objMaster == null)
                return;

            MsID = objMaster.Id;
            // OnAirStart is kept as an absolute time. EventExtender moves it for each occurrence
            // by the offset from Start.
            OnAirStart = objMaster.OnAirStartTime;
        }

        /// <summary>
        /// Clones this object and returns the clone.
        /// </summary>
        /// <returns>ScheduleItem.</returns>
        internal override ScheduleItem Clone()
        {
            return new EventScheduleItem(this);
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

                    // An event occurrence counts as stored when its master id and start match. End
                    // and on-air start are not compared, so a changed duration does not replace an
                    // existing row.
                    sqlCommand.CommandText = "SELECT id FROM event_schedule WHERE msid=@msID AND start=@start";
                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.AddWithValue("@msID", MsID);
                    sqlCommand.Parameters.AddWithValue("@start", Start);

                    using (MySqlDataReader idReader = sqlCommand.ExecuteReader())
                    {
                        if (idReader != null)
                            rowDoesntExist = !idReader.HasRows;
                    }

                    // The existence check and the insert have no transaction around them. Errors
                    // are only logged.
                    if (rowDoesntExist)
                    {
                        ErrorLog.Log(ErrorLogType.Info, $"EventSchedule:Write - INSERT INTO event_schedule start='{Start}' end='{End}' msID='{MsID}'");
                        
                        // The command object is reused from the check, so the parameters are
                        // cleared before the insert.
                        sqlCommand.CommandText = "INSERT INTO event_schedule (start, end, msID, onAirStart) VALUES (@start, @end, @msid, @onairstart )";
                        sqlCommand.Parameters.Clear();
                        sqlCommand.Parameters.AddWithValue("@start", Start);
                        sqlCommand.Parameters.AddWithValue("@end", End);
                        sqlCommand.Parameters.AddWithValue("@msid", MsID);
                        sqlCommand.Parameters.AddWithValue("@onairstart", OnAirStart);
                        sqlCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log("EventSchedule:Write", ex);
            }
        }

        #endregion Class Methods
    }
}
