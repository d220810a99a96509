/*
 * Reads and updates rows of the eiEmails table through Dapper, opening a new SqlConnection on each
 * call from the static ConnectionString, which must be set before either method runs. Both methods
 * catch every exception, log it with Trace.TraceError and report failure by returning null or
 * false rather than throwing.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using Dapper;

namespace Emails4Melbefen
{
    public class Database
    {
        /// <summary>
        /// Shared by all calls; MainSendmail assigns it from its command-line argument before
        /// reading the row.
        /// </summary>
        public static string ConnectionString;

        public static TableEmailsItem GetItem(int id)
        {
            try
            {
                using (var cnn = new SqlConnection(ConnectionString))
                {
                    cnn.Open();
                    var cmd = @"SELECT *
                                FROM [eiEmails]
                                WHERE [emId] = @id";
                    // Returns null when no row has that emId, so the caller cannot tell a missing
                    // row from a database error.
                    return cnn.QueryFirstOrDefault<TableEmailsItem>(cmd, new { id });
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("GetItem() Error while calling DB: " + e);
                return null;
            }
        }

        public static bool UpdateItem(TableEmailsItem item)
        {
            try
            {
                using (var cnn = new SqlConnection(ConnectionString))
                {
                    cnn.Open();
                    // Dapper binds each @name to the item property of the same name; only the send
                    // date, error flag and error text are written back.
                    var cmd = @"UPDATE eiEmails
                                SET
                                 [emSendDate] = @emSendDate,
                                 [emIsError] = @emIsError,
                                 [emErrorDesc] = @emErrorDesc
                                WHERE emId = @emId";
                    cnn.Execute(cmd, item);
                    cnn.Close();
                }

                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError("UpdateItem() Error while calling DB: " + e);
                return false;
            }
        }
    }
}
