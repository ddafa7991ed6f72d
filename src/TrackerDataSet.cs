/*
 * Reads and writes the Tracker tables over ODBC. Every adapter builds its command through
 * TrackerQuery.Command, which gives each call its own connection from the configured connection
 * string and binds the values to the ? markers. The command then either fills a DataTable of a
 * fixed name or runs an update.
 */
using System.Data;
using System.Data.Odbc;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CATOrganizerSvcLib.Tests")]

namespace CATOrganizerSvcLib.TrackerDataSetTableAdapters
{
    // The table adapters of the typed data set TrackerDataSet: each fills its table from the Tracker database.
    internal static class TrackerQuery
    {
        /// <summary>
        /// ODBC binds ? markers by position, not by name, so the values must be passed in the same
        /// order as their markers appear in the SQL. The caller is left holding the new connection.
        /// </summary>
        internal static OdbcCommand Command(string sql, params object[] Values)
        {
            var cmd = new OdbcCommand(sql, new OdbcConnection(My.MySettings.Default.ConnectionString));
            foreach (object v in Values)
                cmd.Parameters.AddWithValue("?", v);
            return cmd;
        }

        internal static DataTable Fill(string TableName, string sql, params object[] Values)
        {
            var dt = new DataTable(TableName);
            // DbDataAdapter.Fill opens a closed connection itself and closes it again, so no
            // explicit Open is needed here.
            new OdbcDataAdapter(Command(sql, Values)).Fill(dt);
            return dt;
        }
    }

    public class ClaimListDataTableTableAdapter
    {
        public DataTable GetData(string UserName)
        {
            // A claim is listed only if its adjuster pair matches the user's TrackerUser row and
            // its Closed is NULL. A closed claim, or one assigned to another adjuster, is left
            // out.
            return TrackerQuery.Fill("ClaimListDataTable", "SELECT S.ClaimPub, S.ClaimId, S.OpenCount FROM ClaimStatus S JOIN TrackerUser TU ON S.AdjusterPub = TU.AdjusterPub AND S.AdjusterId = TU.AdjusterId WHERE TU.TrackerUserName = ? AND S.Closed IS NULL", UserName);
        }
    }

    public class ClaimDataTableTableAdapter
    {
        public DataTable GetData(string ClaimPub, int ClaimId, int OpenCount)
        {
            return TrackerQuery.Fill("ClaimDataTable", "SELECT * FROM ClaimStatus WHERE ClaimPub = ? AND ClaimId = ? AND OpenCount = ?", ClaimPub, ClaimId, OpenCount);
        }
    }

    public class ActivityDataTableTableAdapter
    {
        public DataTable GetData(string ClaimPub, int ClaimId)
        {
            return TrackerQuery.Fill("ActivityDataTable", "SELECT AdjActivityPub, AdjActivityId, AdjActivityGuid, DateTime, Description FROM AdjActivity WHERE ClaimPub = ? AND ClaimId = ?", ClaimPub, ClaimId);
        }
    }

    public class QueriesTableAdapter
    {
        public int UpdateAdjActivityGuid(byte[] AdjActivityGuid, string ClaimPub, int ClaimId, string AdjActivityPub, int AdjActivityId)
        {
            var cmd = TrackerQuery.Command("UPDATE AdjActivity SET AdjActivityGuid = ? WHERE ClaimPub = ? AND ClaimId = ? AND AdjActivityPub = ? AND AdjActivityId = ?",
                AdjActivityGuid, ClaimPub, ClaimId, AdjActivityPub, AdjActivityId);
            // Disposing the connection closes it even if ExecuteNonQuery throws. The result is the
            // number of rows changed, which is 0 when no activity matches all five keys.
            using (cmd.Connection)
            {
                cmd.Connection.Open();
                return cmd.ExecuteNonQuery();
            }
        }
    }
}
