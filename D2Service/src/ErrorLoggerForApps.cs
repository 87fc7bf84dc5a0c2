using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace D2_Service
{
    /// <summary>
    /// Summary description for ErrorLogger
    /// </summary>
    public static class ErrorLoggerForApps
    {

        /// <summary>
        /// A public method to use when reporting an error.
        /// </summary>
        /// <param name="e">Exception.</param>
        /// <param name="message">string with options for information from the thrower.</param>
        public static void ReportError(Exception e, string message, string DBConnectionStrIn)
        {
            // Opens its own connection from the string for each report, so it does not depend on
            // the caller's connection state.
            ErrorTableError(e, message, DBConnectionStrIn);
        }

        private static void ErrorTableError(Exception eIN, string localMessage, string DBConnectionStrIn)
        {
            using (MySqlConnection conn = QuickDataHelper.GetDBConnection(DBConnectionStrIn))
            {
                // Open the database
                conn.Open();
                // The date is set by the server with NOW(), not taken from the client clock.
                string sqlQuery = "INSERT INTO sr_errors (err_e, err_source, err_msg, err_localmsg, err_date) VALUES (@err_e, @err_source, @err_msg, @err_localmsg, NOW()); ";

                // Null source, message and local text are stored as empty strings. A null
                // exception throws here.
                Dictionary<string, object> sqlParameters = new Dictionary<string, object>
                {
                    { "err_e", eIN.ToString() },
                    { "err_source", eIN.Source ?? string.Empty },
                    { "err_msg", eIN.Message ?? string.Empty },
                    { "err_localmsg", localMessage ?? string.Empty }
                };

                QuickDataHelper.SetDataRecord(conn, sqlQuery, sqlParameters);
            }
        }
    }
}
