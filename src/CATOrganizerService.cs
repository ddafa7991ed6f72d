/*
 * Exposes a service over a claims-tracking database reached through ODBC, where every public
 * operation first checks the caller's name and password against the TrackerUser table and throws a
 * fault on mismatch. Claim file numbers arrive as one string and are split into a letter prefix
 * and a numeric id, which together with the reopen count identify a ClaimStatus row. Reads and
 * writes are allowed only when Permission finds that claim still open and assigned to the caller's
 * adjuster. GetClaim hands out activity rows keyed by a GUID, and Update later uses that GUID to
 * decide whether each returned activity is an update or a new insert.
 */
using System;
using System.Data;
using System.Data.Odbc;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace CATOrganizerSvcLib
{
    /// <summary>
    /// AddressFilterMode.Any makes the service accept a message whatever its To address is, rather
    /// than requiring it to match the endpoint address exactly.
    /// </summary>
    [System.ServiceModel.ServiceBehavior(AddressFilterMode = System.ServiceModel.AddressFilterMode.Any)]
    public class CATOrganizerService : ICATOrganizerService
    {
        public int GetVersion()
        {
            // This is a fixed constant. Nothing else in this class reads it.
            return 2;
        }

        /// <summary>
        /// Returns the caller's claim list as the only table of a new DataSet. The adapter is
        /// filtered by Username alone, so the list is not checked against Permission.
        /// </summary>
        public DataSet GetOpenClaimList(string Username, string Password)
        {
            Authenticate(Username, Password);

            var dt = new TrackerDataSetTableAdapters.ClaimListDataTableTableAdapter();
            var ds = new DataSet();
            ds.Tables.Add(dt.GetData(Username));

            return ds;
        }

        /// <summary>
        /// Moves leading non-digit characters from FileNumber into ClaimPub and leaves the rest in
        /// ClaimId. For example, "AB123" gives ClaimPub "AB" and ClaimId "123", and "123" gives
        /// ClaimPub "" and ClaimId "123".
        /// </summary>
        private void SplitFileNumber(string FileNumber, ref string ClaimPub, ref string ClaimId)
        {
            ClaimPub = "";
            ClaimId = FileNumber;
            // The loop ends when the remaining text starts with a digit or is empty, because InStr
            // with an empty search string returns 1. An all-letter input such as "ABC" therefore
            // ends with ClaimId "", which later integer conversions reject.
            while (Strings.InStr("0123456789", Strings.Left(ClaimId, 1), CompareMethod.Binary) == 0)
            {
                ClaimPub = ClaimPub + Strings.Left(ClaimId, 1);
                ClaimId = ClaimId.Remove(0, 1);
            }
        }

        /// <summary>
        /// Returns null when the caller may not see this open claim. Otherwise it returns the claim
        /// table and its activity table, after giving each activity without a GUID a new one that
        /// is also stored in the database.
        /// </summary>
        public DataSet GetClaim(string Username, string Password, string FileNumber, int ReopenCount)
        {

            Authenticate(Username, Password);

            DataSet ds;

            if (Permission(Username, FileNumber, ReopenCount))
            {

                string ClaimId = "", ClaimPub = "";

                SplitFileNumber(FileNumber, ref ClaimPub, ref ClaimId);

                var Claim = new TrackerDataSetTableAdapters.ClaimDataTableTableAdapter();
                var Activity = new TrackerDataSetTableAdapters.ActivityDataTableTableAdapter();

                ds = new DataSet();
                // Conversions.ToInteger throws if the id part is not numeric, so a malformed file
                // number fails here.
                ds.Tables.Add(Claim.GetData(ClaimPub, Conversions.ToInteger(ClaimId), ReopenCount));
                ds.Tables.Add(Activity.GetData(ClaimPub, Conversions.ToInteger(ClaimId)));

                bool Dirty = false;

                var Queries = new TrackerDataSetTableAdapters.QueriesTableAdapter();

                foreach (DataRow row in ds.Tables["ActivityDataTable"].Rows)
                {
                    // Update matches returned activities by this GUID, so every activity must have
                    // one before it leaves the service.
                    if (Information.IsDBNull(row["AdjActivityGuid"]))
                    {
                        row["AdjActivityGuid"] = Guid.NewGuid().ToByteArray();
                        // The new GUID is written back immediately, keyed by claim and activity
                        // pub/id, so later calls see the same value.
                        Queries.UpdateAdjActivityGuid((byte[])row["AdjActivityGuid"],
                            ClaimPub, Conversions.ToInteger(ClaimId), Conversions.ToString(row["AdjActivityPub"]),
                            Conversions.ToInteger(row["AdjActivityId"]));
                        Dirty = true;
                    }
                }

                // AcceptChanges marks the rows that had a GUID filled in as unchanged, so the
                // client receives them as if they had been loaded with the GUID already present.
                if (Dirty)
                    ds.Tables["ActivityDataTable"].AcceptChanges();

            }
            else
            {
                ds = null;
            }
            return ds;
        }

        /// <summary>
        /// Reports the state of one claim. Unlike GetClaim it does not call Permission, so it can
        /// answer for claims that are closed or belong to someone else.
        /// </summary>
        public ClosedStatus GetClosedStatus(string Username, string Password, string FileNumber, int ReopenCount)
        {
            Authenticate(Username, Password);

            string ClaimPub = "", ClaimId = "";

            SplitFileNumber(FileNumber, ref ClaimPub, ref ClaimId);

            OdbcConnection cn = new OdbcConnection(My.MySettingsProperty.Settings.ConnectionString);
            cn.Open();
            // The LEFT OUTER JOIN keeps the status row even when no tracker user matches its
            // adjuster; TrackerUserName is then NULL.
            OdbcCommand cmd = new OdbcCommand("SELECT S.Closed, TU.TrackerUserName FROM ClaimStatus S LEFT OUTER JOIN TrackerUser TU ON S.AdjusterPub = TU.AdjusterPub AND S.AdjusterId = TU.AdjusterId WHERE S.ClaimPub = ? AND S.ClaimId = ? AND S.OpenCount = ?", cn);
            // ODBC binds the ? markers by position, so these parameters must be added in the same
            // order as the markers; their names are not used for matching.
            cmd.Parameters.AddWithValue("@ClaimPub", ClaimPub);
            cmd.Parameters.AddWithValue("@ClaimId", ClaimId);
            cmd.Parameters.AddWithValue("@OpenCount", ReopenCount);
            OdbcDataReader rdr = cmd.ExecuteReader();

            ClosedStatus Result = new ClosedStatus();
            // Read returns false when no status row exists. In that case every other field keeps
            // its default value.
            Result.bFound = rdr.Read();

            if (Result.bFound)
            {
                // A claim counts as reassigned when no tracker user owns it or its owner's name
                // differs from the caller's, compared case-sensitively.
                Result.bReassigned = Information.IsDBNull(rdr["TrackerUserName"]) || Conversions.ToBoolean(Operators.CompareObjectNotEqual(Username, rdr["TrackerUserName"], false));

                if (Result.bReassigned)
                {
                    // A reassigned claim is reported as closed as of today's date, whatever its
                    // Closed column holds.
                    Result.bClosed = true;
                    Result.dateClosed = DateAndTime.Today;
                }
                else
                {
                    // Any non-NULL Closed value counts as closed, and that value becomes the
                    // closing date.
                    Result.bClosed = rdr["Closed"] != DBNull.Value;
                    if (Result.bClosed)
                        Result.dateClosed = Conversions.ToDate(rdr["Closed"]);
                }
            }

            rdr.Close();

            cn.Close();

            return Result;
        }

        /// <summary>
        /// Throws a FaultException, which the client receives as a service fault, when no user row
        /// exists or the stored password differs. The comparison is case-sensitive.
        /// </summary>
        private void Authenticate(string UserName, string Password)
        {
            OdbcConnection cn = new OdbcConnection(My.MySettingsProperty.Settings.ConnectionString);
            cn.Open();
            OdbcCommand cmd = new OdbcCommand("SELECT TrackerUserPassword FROM TrackerUser WHERE TrackerUserName = ?", cn);
            cmd.Parameters.AddWithValue("@TrackerUserName", UserName);
            // ExecuteScalar returns null when no row matches the user name, and that case is
            // handled by the null check below.
            object pw = cmd.ExecuteScalar();
            cn.Close();
            if (pw == null || string.Compare(Password, Conversions.ToString(pw), false) != 0)
                throw new System.ServiceModel.FaultException("invalid username or password");
        }

        /// <summary>
        /// Returns true only if the claim's status row for this reopen count has a NULL Closed
        /// value and its adjuster is linked to this user name.
        /// </summary>
        private bool Permission(string UserName, string FileNumber, int ReopenCount)
        {
            string ClaimId = "", ClaimPub = "";

            SplitFileNumber(FileNumber, ref ClaimPub, ref ClaimId);

            OdbcConnection cn = new OdbcConnection(My.MySettingsProperty.Settings.ConnectionString);
            cn.Open();
            string sql = "SELECT 1 FROM ClaimStatus S JOIN TrackerUser TU ON S.AdjusterPub = TU.AdjusterPub AND S.AdjusterId = TU.AdjusterId WHERE TrackerUserName = ? AND S.ClaimPub = ? AND S.ClaimId = ? AND S.OpenCount = ? AND S.Closed IS NULL";
            OdbcCommand cmd = new OdbcCommand(sql, cn);
            cmd.Parameters.AddWithValue("@TrackerUserName", UserName);
            cmd.Parameters.AddWithValue("@ClaimPub", ClaimPub);
            cmd.Parameters.AddWithValue("@ClaimId", ClaimId);
            cmd.Parameters.AddWithValue("@OpenCount", ReopenCount);
            var s = cmd.ExecuteScalar();
            cn.Close();
            if (s == null)
                return false;
            return true;
        }

        private string GetPublisher(OdbcConnection cn)
        {
            // gets the logged in publisher
            OdbcCommand cmd = new OdbcCommand("SELECT CURRENT PUBLISHER", cn);
            return Conversions.ToString(cmd.ExecuteScalar());
        }

        /// <summary>
        /// AdjusterPub and AdjusterId are set only when the user is found. Otherwise the method
        /// throws, and the caller's initial values are never used.
        /// </summary>
        private void GetAdjusterInfo(OdbcConnection cn, string UserName, ref string AdjusterPub, ref int AdjusterId)
        {
            // gets adjuster info based on username
            OdbcCommand cmd = new OdbcCommand("SELECT AdjusterPub, AdjusterId FROM TrackerUser WHERE TrackerUserName = ?", cn);
            cmd.Parameters.AddWithValue("@TrackerUserName", UserName);
            OdbcDataReader rdr = cmd.ExecuteReader();
            if (rdr.Read())
            {
                AdjusterPub = Conversions.ToString(rdr["AdjusterPub"]);
                AdjusterId = Conversions.ToInteger(rdr["AdjusterId"]);
            }
            else
            {
                throw new ApplicationException("GetAdjusterInfo:  UserName " + UserName + " not found.");
            }
            rdr.Close();
        }

        /// <summary>
        /// Allocates the next key for TableName under the current publisher from the LocalCounter
        /// table, using the caller's open connection.
        /// </summary>
        private int GenerateKey(OdbcConnection cn, string TableName)
        {
            object vCounter;
            int Counter = 0;
            string p;
            int cnt;
            OdbcCommand cmd;
            // get current publisher
            p = GetPublisher(cn);
            cmd = new OdbcCommand("SELECT Counter FROM LocalCounter WHERE Pub = ? AND TableName = ?", cn);
            cmd.Parameters.AddWithValue("@Pub", p);
            cmd.Parameters.AddWithValue("@TableName", TableName);
            vCounter = cmd.ExecuteScalar();
            // The first use of a publisher/table pair creates the counter row at 1 and returns 0.
            if (vCounter == null)
            {
                cmd.CommandText = "INSERT INTO LocalCounter(Pub,TableName,Counter) VALUES(?,?,1)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@Pub", p);
                cmd.Parameters.AddWithValue("@TableName", TableName);
                cmd.ExecuteNonQuery();
            }
            else
            {
                Counter = Conversions.ToInteger(vCounter);
                // update counter, must succeed
                cmd.CommandText = "UPDATE LocalCounter SET Counter = ? WHERE Pub = ? AND TableName = ? AND Counter = ?";
                cmd.Parameters.Clear();
                // checked makes a counter already at int.MaxValue throw an OverflowException
                // instead of wrapping to a negative number.
                cmd.Parameters.AddWithValue("@Counter", checked(Counter + 1));
                cmd.Parameters.AddWithValue("@Pub", p);
                cmd.Parameters.AddWithValue("@TableName", TableName);
                cmd.Parameters.AddWithValue("@OldCounter", Counter);
                cnt = cmd.ExecuteNonQuery();
                if (cnt != 1)
                    throw new ApplicationException("Error generating key");
            }
            // Returns the value read before the increment. For example, a stored counter of 5
            // becomes 6 and 5 is returned.
            return Counter;
        }

        /// <summary>
        /// Applies client edits from a "Claim" table and an "Activity" table. It returns false when
        /// the caller lacks permission or an activity update matched no row, and throws when a
        /// row's file number differs from FileNumber. Statements run one by one on a single
        /// connection, so rows already written stay written if a later row throws.
        /// </summary>
        public bool Update(string Username, string Password, string FileNumber, int ReopenCount, DataSet dsUpdates)
        {
            Authenticate(Username, Password);

            bool retVal;

            if (Permission(Username, FileNumber, ReopenCount))
            {
                retVal = true;

                int AdjusterId;
                string ClaimId, ClaimPub, AdjusterPub;
                string ClaimId2, ClaimPub2;
                // Both tables are optional. A DataSet without them skips that part of the update.
                var tbl = dsUpdates.Tables["Claim"];
                string Publisher;
                OdbcConnection cn;
                string ActivityPub;
                int ActivityId;

                // split FileNumber
                ClaimPub = "";
                ClaimId = "";
                SplitFileNumber(FileNumber, ref ClaimPub, ref ClaimId);

                cn = new OdbcConnection(My.MySettingsProperty.Settings.ConnectionString);
                cn.Open();

                try
                {
                    // get the AdjusterId and AdjusterPub
                    AdjusterPub = "";
                    AdjusterId = -1;
                    GetAdjusterInfo(cn, Username, ref AdjusterPub, ref AdjusterId);

                    // get Publisher
                    Publisher = GetPublisher(cn);

                    // Each claim row carries a Dirty flag per field, and only flagged fields are
                    // written. Writing a field also clears its matching Exported column.
                    if (tbl != null)
                    {
                        foreach (DataRow row in tbl.Rows)
                        {
                            // split FileNumber in row
                            ClaimPub2 = "";
                            ClaimId2 = "";
                            SplitFileNumber(Conversions.ToString(row["FileNumber"]), ref ClaimPub2, ref ClaimId2);

                            // Most likely update failure is because of this error, so throw exception with no more processing:
                            if (string.Compare(ClaimPub, ClaimPub2, false) != 0 || string.Compare(ClaimId, ClaimId2, false) != 0)
                                throw new ApplicationException("File numbers for update do not match.");

                            string sql = "";
                            // where the table has changed, update local status table
                            if (Conversions.ToBoolean(row["ContactedDirty"]))
                                sql = "Contacted = ?, ContactedExported = NULL";
                            if (Conversions.ToBoolean(row["AppointmentDirty"]))
                            {
                                // The separator is added only after the first clause. For example,
                                // with Contacted and Reserves dirty the clause is "Contacted = ?,
                                // ContactedExported = NULL, Reserves = ?, ReservesExported =
                                // NULL".
                                if (string.Compare(sql, "", false) != 0)
                                    sql += ", ";
                                sql += "Appointment = ?, AppointmentExported = NULL";
                            }
                            if (Conversions.ToBoolean(row["InspectedDirty"]))
                            {
                                if (string.Compare(sql, "", false) != 0)
                                    sql += ", ";
                                sql += "Inspected = ?, InspectedExported = NULL";
                            }
                            if (Conversions.ToBoolean(row["ReservesDirty"]))
                            {
                                if (string.Compare(sql, "", false) != 0)
                                    sql += ", ";
                                sql += "Reserves = ?, ReservesExported = NULL";
                            }

                            // No dirty flags means no statement is run for that row.
                            if (string.Compare(sql, "", false) != 0)
                            {
                                sql = "UPDATE ClaimStatus SET " + sql + " WHERE ClaimPub = ? AND ClaimId = ? AND OpenCount = ?";
                                OdbcCommand cmd = new OdbcCommand(sql, cn);
                                // Values are added in the same flag order used to build the SET
                                // clause, so they line up with the positional ? markers. The key
                                // values follow last, matching the WHERE clause.
                                if (Conversions.ToBoolean(row["ContactedDirty"]))
                                    cmd.Parameters.AddWithValue("@Contacted", row["Contacted"]);
                                if (Conversions.ToBoolean(row["AppointmentDirty"]))
                                    cmd.Parameters.AddWithValue("@Appointment", row["Appointment"]);
                                if (Conversions.ToBoolean(row["InspectedDirty"]))
                                    cmd.Parameters.AddWithValue("@Inspected", row["Inspected"]);
                                if (Conversions.ToBoolean(row["ReservesDirty"]))
                                    cmd.Parameters.AddWithValue("@Reserves", row["Reserves"]);

                                cmd.Parameters.AddWithValue("@ClaimPub", ClaimPub);
                                cmd.Parameters.AddWithValue("@ClaimId", ClaimId);
                                cmd.Parameters.AddWithValue("@OpenCount", ReopenCount);
                                cmd.ExecuteNonQuery();
                            }

                        }
                    }

                    // apply activity updates
                    var actTable = dsUpdates.Tables["Activity"];
                    if (actTable != null)
                    {
                        string sql;
                        OdbcCommand sel;
                        OdbcCommand ins;
                        OdbcCommand upd;
                        // The three commands are prepared once and reused for every activity row,
                        // with only their parameter values changing.
                        sql = "SELECT AdjActivityPub, AdjActivityId FROM AdjActivity WHERE AdjActivityGuid = ?";
                        sel = new OdbcCommand(sql, cn);
                        sel.Parameters.Add("@AdjActivityGuid", OdbcType.Binary);
                        sel.Prepare();
                        sql = "UPDATE AdjActivity SET DateTime = ?, Description = ?, AdjActivityExported = NULL WHERE ClaimPub = ? AND ClaimId = ? AND AdjActivityPub = ? AND AdjActivityId = ?";
                        upd = new OdbcCommand(sql, cn);
                        upd.Parameters.Add("@DateTime", OdbcType.DateTime);
                        upd.Parameters.Add("@Description", OdbcType.Text);
                        upd.Parameters.Add("@ClaimPub", OdbcType.VarChar);
                        upd.Parameters.Add("@ClaimId", OdbcType.Int);
                        upd.Parameters.Add("@AdjActivityPub", OdbcType.VarChar);
                        upd.Parameters.Add("@AdjActivityId", OdbcType.Int);
                        upd.Prepare();
                        sql = "INSERT INTO AdjActivity(ClaimPub,ClaimId,AdjActivityPub,AdjActivityId,AdjusterPub,AdjusterId,AdjActivityGuid,DateTime,Description,AdjActivityExported) VALUES(?,?,?,?,?,?,?,?,?,NULL)";
                        ins = new OdbcCommand(sql, cn);
                        ins.Parameters.Add("@ClaimPub", OdbcType.VarChar);
                        ins.Parameters.Add("@ClaimId", OdbcType.Int);
                        ins.Parameters.Add("@AdjActivityPub", OdbcType.VarChar);
                        ins.Parameters.Add("@AdjActivityId", OdbcType.Int);
                        ins.Parameters.Add("@AdjusterPub", OdbcType.VarChar);
                        ins.Parameters.Add("@AdjusterId", OdbcType.Int);
                        ins.Parameters.Add("@AdjActivityGuid", OdbcType.Binary);
                        ins.Parameters.Add("@DateTime", OdbcType.DateTime);
                        ins.Parameters.Add("@Description", OdbcType.Text);
                        ins.Prepare();
                        foreach (DataRow row in actTable.Rows)
                        {
                            // split FileNumber in row
                            ClaimPub2 = "";
                            ClaimId2 = "";
                            SplitFileNumber(Conversions.ToString(row["FileNumber"]), ref ClaimPub2, ref ClaimId2);
                            if (string.Compare(ClaimPub, ClaimPub2, false) != 0 || string.Compare(ClaimId, ClaimId2, false) != 0)
                                throw new ApplicationException("File numbers for update do not match.");
                            // attempt update
                            sel.Parameters["@AdjActivityGuid"].Value = Conversions.ToGenericParameter<Guid>(row["ForeignId"]).ToByteArray();
                            OdbcDataReader rdr = sel.ExecuteReader();
                            if (rdr.Read())
                            {
                                ActivityPub = Conversions.ToString(rdr["AdjActivityPub"]);
                                ActivityId = Conversions.ToInteger(rdr["AdjActivityId"]);
                                // The reader is closed before the update runs, because the update
                                // uses the same connection.
                                rdr.Close();
                                upd.Parameters["@DateTime"].Value = row["DateTime"];
                                upd.Parameters["@Description"].Value = row["Description"];
                                upd.Parameters["@ClaimPub"].Value = ClaimPub;
                                upd.Parameters["@ClaimId"].Value = Conversions.ToInteger(ClaimId);
                                upd.Parameters["@AdjActivityPub"].Value = ActivityPub;
                                upd.Parameters["@AdjActivityId"].Value = ActivityId;
                                // A zero row count does not stop the loop. It only makes the
                                // method return false at the end.
                                if (upd.ExecuteNonQuery() == 0)
                                    retVal = false;
                            }
                            else
                            {
                                // if not found, INSERT
                                rdr.Close();
                                // New activities take the current publisher and the next
                                // AdjActivity key from GenerateKey, and are credited to the
                                // caller's adjuster.
                                ActivityPub = GetPublisher(cn);
                                ActivityId = GenerateKey(cn, "AdjActivity");
                                ins.Parameters["@ClaimPub"].Value = ClaimPub;
                                ins.Parameters["@ClaimId"].Value = ClaimId;
                                ins.Parameters["@AdjActivityPub"].Value = ActivityPub;
                                ins.Parameters["@AdjActivityId"].Value = ActivityId;
                                ins.Parameters["@AdjusterPub"].Value = AdjusterPub;
                                ins.Parameters["@AdjusterId"].Value = AdjusterId;
                                ins.Parameters["@AdjActivityGuid"].Value = Conversions.ToGenericParameter<Guid>(row["ForeignId"]).ToByteArray();
                                ins.Parameters["@DateTime"].Value = row["DateTime"];
                                ins.Parameters["@Description"].Value = row["Description"];
                                ins.ExecuteNonQuery();
                            }
                        }
                    }
                }
                finally
                {
                    // The connection is closed even when a mismatch, lookup failure or key error
                    // throws out of the try block.
                    cn.Close();
                }
            }
            else
            {
                retVal = false; // no permission
            }
            return retVal;
        }
    }

    /// <summary>
    /// Holds the result of GetClosedStatus as a data contract. When bFound is false, or the claim
    /// is open and not reassigned, dateClosed keeps default(DateTime), which is DateTime.MinValue.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class ClosedStatus
    {
        [System.Runtime.Serialization.DataMember()]
        public bool bFound;
        /// <summary>
        /// When this is true, bClosed is also true and dateClosed is the server's current date.
        /// </summary>
        [System.Runtime.Serialization.DataMember()]
        public bool bReassigned;
        [System.Runtime.Serialization.DataMember()]
        public bool bClosed;
        [System.Runtime.Serialization.DataMember()]
        public DateTime dateClosed;

    }

}
