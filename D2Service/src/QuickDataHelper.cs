/*
 * Small MySQL helpers shared by the service. They build connections, read the schema name from a
 * connection string, read one value from the first row of a query, and run statements with or
 * without parameters. Every query helper catches its own exceptions and logs them through
 * ErrorLog, and the caller receives null, 0 or nothing. Callers such as AuditHelper and
 * ErrorLoggerForApps pass parameter dictionaries whose keys lack the "@" prefix. InputCleaner
 * doubles single quotes for text that goes into SQL.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using BLSoft;
using System.Data;

namespace D2_Service
{
    /** 
     * @file 
     * Various QuickDataHelper functions.
     * */

    public static class QuickDataHelper
    {

        /// <summary>
        /// Returns an unopened connection; the caller must Open it and dispose it, as
        /// ErrorLoggerForApps does with using.
        /// </summary>
        public static MySqlConnection GetDBConnection(string DBConnectionIn)
        {
            return new MySqlConnection(DBConnectionIn);
        }

		public static bool IsConnectionOpen(MySqlConnection dbConn)
		{
			return dbConn != null && dbConn.State == ConnectionState.Open;
		}

        /// <summary>
        /// Returns the Database part of the connection string, so "Server=h;Database=abc" gives
        /// "abc", and empty when no database is named.
        /// </summary>
        public static string GetDBConnectionSchema(string DBConnectionIn)
        {
            MySqlConnectionStringBuilder cStr = new MySqlConnectionStringBuilder(DBConnectionIn);
            return cStr.Database;
        }

        /// <summary>
        /// An external method to use for checking if a connection has the selected table available.
        /// </summary>
        /// <param name="dbConn">MySqlConnection</param>
        /// <param name="databaseName">string</param>
        /// <param name="tableName">string</param>
        /// <returns>bool</returns>
        // http://stackoverflow.com/questions/3000200/how-to-verify-if-a-database-exist
        public static bool HasTable(MySqlConnection dbConn, string databaseName, string tableName)
        {
            // COUNT(*) comes back from MySQL as a long. If the query fails, the helper logs the
            // error and returns null, which converts to 0: the table is reported missing.
            return Convert.ToInt64(GetSingleObjectFromTable(dbConn, "SELECT count(*) as Exist from INFORMATION_SCHEMA.TABLES where TABLE_SCHEMA = @databaseName AND table_name = @tableName ", "Exist",
                new Dictionary<string, object> { { "databaseName", databaseName }, { "tableName", tableName } })) > 0;
        }

        public static object GetSingleObjectFromTable(MySqlConnection dbConn, string sqlCmd, string what)
        {
            return GetSingleObjectFromTable(dbConn, sqlCmd, what, null);
        }

        /// <summary>
        /// Reads only the first row and its column named what. It returns null when there are no
        /// rows or when anything fails, for example an unknown column name. A SQL NULL comes back
        /// as DBNull.Value, because the reader never returns null for a column.
        /// </summary>
        private static object GetSingleObjectFromTable(MySqlConnection dbConn, string sqlCmd, string what, IDictionary<string, object> sqlParameters)
        {
            object value = null;
            try
            {
                using (MySqlCommand command = new MySqlCommand(sqlCmd, dbConn))
                {
                    if (sqlParameters != null)
                    {
                        foreach (KeyValuePair<string, object> parameter in sqlParameters)
                        {
                            command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                        }
                    }

                    using (MySqlDataReader dr = command.ExecuteReader())
                    {
                        if (dr.HasRows)
                        {
                            // We have someting to play with.
                            if (dr.Read())
                            {
                                if (dr[what] != null)
                                {
                                    value = dr[what];
                                }

                            }


                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The whole SQL text is logged with the error; parameter values are not.
                ErrorLog.Log(ErrorLogType.ERROR, "QuickDataHelper:GetSingleObjectFromTable", String.Format("Error: {0} | Generated from the SQL: {1}", e.Message, sqlCmd));
            }
            return value;
        }

        /// <summary>
        /// Returns the affected row count, or 0 after a logged error, so a failure and an update
        /// that touches nothing look alike.
        /// </summary>
        public static int SetDataRecord(MySqlConnection dbConn, string sqlIn)
        {
            int result = 0;
            try
            {
                using (MySqlCommand command = new MySqlCommand(sqlIn, dbConn))
                {
                    result = command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                ErrorLog.Log(ErrorLogType.ERROR, "QuickDataHelper:SetDataRecord", String.Format("Error: {0} | Generated from the SQL: {1}", e.Message, sqlIn));
            }
            return result;
        }

        /// <summary>
        /// Each dictionary key becomes a parameter name, and a null dictionary runs the statement
        /// as it stands. Errors are logged and swallowed, which is why AuditHelper's rethrow never
        /// sees them.
        /// </summary>
        public static void SetDataRecord(MySqlConnection dbConn, string sqlCmd, IDictionary<string, object> sqlParameters)
        {
            try
            {
                using (MySqlCommand command = new MySqlCommand(sqlCmd, dbConn))
                {
                    if (sqlParameters != null)
                    {
                        foreach (KeyValuePair<string, object> parameter in sqlParameters)
                        {
                            command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                        }
                    }
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                ErrorLog.Log(ErrorLogType.ERROR, "QuickDataHelper:SetDataRecord", String.Format("Error: {0} | Generated from the SQL: {1}", e.Message, sqlCmd));
            }
        }

        public static uint SetDataRecordWithReturnLastID(MySqlConnection dbConn, string sqlCmd)
        {
            uint recordID = 0;
            // The SELECT is appended as a second statement, so sqlCmd must end with a semicolon.
            // Its first row's lid becomes the result. An error, or an id too large for uint,
            // leaves 0.
            using (MySqlCommand command = new MySqlCommand(sqlCmd + " SELECT LAST_INSERT_ID() as lid;", dbConn))
            {
                try
                {

                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            recordID = Convert.ToUInt32(reader["lid"]);
                        }
                    }
                }
                catch (Exception e)
                {
                    ErrorLog.Log(ErrorLogType.ERROR, "QuickDataHelper:SetDataRecordWithReturnLastID", String.Format("Error: {0} | Generated from the SQL: {1}", e.Message, sqlCmd));
                }
            }
            return recordID;
        }

        public static string MySqlDateConverter(DateTime nativeDateIn)
        {
            // Gives "yyyy-MM-dd HH:mm:ss" on a 24-hour clock; fractional seconds are dropped and
            // no time zone conversion is made.
            return String.Format("{0}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}", nativeDateIn.Year, nativeDateIn.Month, nativeDateIn.Day, nativeDateIn.Hour, nativeDateIn.Minute, nativeDateIn.Second);
        }

        /// <summary>
        /// Cleans any inputs from an addon into the acceptable SQL input language.
        /// </summary>
        /// <param name="inputIn">string.</param>
        /// <returns>string</returns>
        public static string InputCleaner(string inputIn)
        {
            if (inputIn != null)
            {
                // A straight quote is doubled, and each curly single quote becomes two straight
                // ones, so "it's" gives "it''s"; null gives "".
                return inputIn.Replace("'", "''").Replace("’", "''").Replace("‘", "''");
            }
            return "";
        }
    }
}
