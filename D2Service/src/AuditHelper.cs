using System;
using System.Collections.Generic;

using MySql.Data.MySqlClient;
using BLSoft;

namespace D2_Service
{
    /// <summary>
    /// Static entry point for writing audit rows into sr_audit; all failures are logged, never
    /// thrown to the caller.
    /// </summary>
    public static class AuditHelper
    {
        public enum AuditClass { SYSTEM, SERVICE, Process }

        public enum AuditType { DELETED, DELETE, Remove }

        /// <summary>
        /// Add an audit trail entry to the log.
        /// </summary>
        /// <param name="dbConn">A valid connection.</param>
        /// <param name="aClassIn">AuditClass.[whatever] </param>
        /// <param name="aTypeIn">AuditType.[whatever]</param>
        /// <param name="aMessageIn">A message.</param>
        /// <param name="aRelatedRecordIn">Defaults as zero, non-zero adds the records ID.</param>
        public static void AddEntry(MySqlConnection dbConn, AuditClass aClassIn, AuditType aTypeIn, string aMessageIn, uint aRelatedRecordIn = 0)
        {
            try
            {
                // Bold tags become inline styled spans before storage. A null message throws here
                // and is only logged, so no row is written.
                string message = aMessageIn.Replace("<b>", "<span style=\"font-weight:bold;\">");



                message = message.Replace("</b>", "</span>");




                // The user ID is always passed as zero; a non-zero record ID is still stored.
                AddAuditItem(
                   dbConn,
                    aClassIn,
                    aTypeIn,
                    message,
                   0,
                    Convert.ToInt32(aRelatedRecordIn));
            }
            catch (Exception e)
            {
                ErrorLog.Log("AuditHelper::AddEntry", e);
            }



        }


        /// <summary>
        /// Builds the INSERT from optional parts: the user ID and the record ID are each stored when
        /// non-zero.
        /// </summary>
        private static void AddAuditItem(MySqlConnection dbConn, AuditClass classType, AuditType auditType,
            string auditDefinition, int userID = 0, int recordID = 0)
        {
            string sql = "INSERT INTO sr_audit (aud_date, aud_class, aud_type, aud_event";
            string sqlSuffix = ") VALUES (NOW(), @aud_class, @aud_type, @aud_event";


            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                { "aud_class", classType.ToString() },
                { "aud_type", auditType.ToString() },
                { "aud_event", QuickDataHelper.InputCleaner(auditDefinition) }
            };


            // Column list and VALUES list must stay in the same order. For example, user 5 and
            // record 9 give "aud_user, aud_relatedRecord" matched by
            // "@aud_user, @aud_relatedRecord".
            if (recordID != 0 && userID != 0)
            {
                sql += ", aud_user, aud_relatedRecord" + sqlSuffix +", @aud_user, @aud_relatedRecord); ";
                parameters.Add("aud_user", userID);
                parameters.Add("aud_relatedRecord", recordID);
            }
            else if (userID != 0)
            {
                sql += ", aud_user" + sqlSuffix + ", @aud_user); ";
                parameters.Add("aud_user", userID);
            }
            else if (recordID != 0)
            {
                sql += ", aud_relatedRecord" + sqlSuffix + ", @aud_relatedRecord); ";
                parameters.Add("aud_relatedRecord", recordID);
            }
            else
            {
                // Neither user nor record: only class, type, event and the NOW() date are written.
                sql += sqlSuffix + "); ";
            }

            try
            {

                // SetDataRecord logs and swallows its own errors, so this catch only sees failures
                // outside the command itself.
                QuickDataHelper.SetDataRecord(dbConn, sql, parameters);
            }
            catch (Exception)
            {

                throw;
            }
        }


    }
}
