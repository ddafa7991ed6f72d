/*
 * Integration tests that call CATOrganizerService directly, and once through its host over HTTP,
 * against a seeded Tracker database. Rows are written through TrackerQuery.Command, the same ODBC
 * path the adapters use, and the Sql helper reads back what each operation stored. Ann is adjuster
 * AB 1 and owns open claim 1001 and closed claim 1002. Bob is adjuster AB 2 and owns open claim
 * 1003, which ann therefore sees as reassigned.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.ServiceModel;
using Xunit;

namespace CATOrganizerSvcLib.Tests
{
    // Runs against the database stand-in (stubs/start-db.sh, publisher HO); each test starts from the same rows.
    public class CATOrganizerServiceTests
    {
        /// <summary>
        /// A fixed GUID seeded on activity 2 of claim 1001, so tests can find that existing
        /// activity by its GUID.
        /// </summary>
        static readonly byte[] KnownGuid = Guid.Parse("11111111-2222-3333-4444-555555555555").ToByteArray();
        readonly CATOrganizerService service = new CATOrganizerService();

        /// <summary>
        /// xUnit builds a new instance for every test, so this constructor empties and reseeds the
        /// tables before each one.
        /// </summary>
        public CATOrganizerServiceTests()
        {
            foreach (string table in new[] { "TrackerUser", "ClaimStatus", "AdjActivity", "LocalCounter" })
                Sql("DELETE FROM " + table);
            Sql("INSERT INTO TrackerUser VALUES ('ann', 'pw', 'AB', 1), ('bob', 'pw', 'AB', 2)");
            Sql("INSERT INTO ClaimStatus(ClaimPub, ClaimId, OpenCount, AdjusterPub, AdjusterId, ContactedExported, AppointmentExported, Closed) VALUES " +
                "('AB', 1001, 0, 'AB', 1, '2026-01-01', '2026-01-01', NULL), ('AB', 1002, 0, 'AB', 1, NULL, NULL, '2026-02-03'), ('AB', 1003, 0, 'AB', 2, NULL, NULL, NULL)");
            // Activity 1 starts with no GUID and activity 2 with KnownGuid; GetClaim is expected
            // to give activity 1 a GUID.
            Sql("INSERT INTO AdjActivity(ClaimPub, ClaimId, AdjActivityPub, AdjActivityId, AdjActivityGuid, Description) VALUES " +
                "('AB', 1001, 'AB', 1, NULL, 'first'), ('AB', 1001, 'AB', 2, ?, 'second')", KnownGuid);
            // The counter starts at 7, so the first new activity should get AdjActivityId 7 and
            // leave the counter at 8.
            Sql("INSERT INTO LocalCounter VALUES ('HO', 'AdjActivity', 7)");
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row, or null for statements that
        /// return no rows, such as DELETE and INSERT.
        /// </summary>
        static object Sql(string sql, params object[] values)
        {
            var cmd = TrackerDataSetTableAdapters.TrackerQuery.Command(sql, values);
            using (cmd.Connection)
            {
                cmd.Connection.Open();
                return cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void GetVersionReturns2()
        {
            Assert.Equal(2, service.GetVersion());
        }

        [Fact]
        public void GetOpenClaimListHoldsOnlyTheUsersOpenClaims()
        {
            // Only 1001 qualifies: 1002 has Closed set and 1003 belongs to adjuster 2.
            var rows = service.GetOpenClaimList("ann", "pw").Tables["ClaimListDataTable"].Rows;
            Assert.Single(rows);
            Assert.Equal("AB", rows[0]["ClaimPub"]);
            Assert.Equal(1001, Convert.ToInt32(rows[0]["ClaimId"]));
        }

        [Fact]
        public void GetClaimGivesEachActivityAStoredGuid()
        {
            var ds = service.GetClaim("ann", "pw", "AB1001", 0);
            Assert.Single(ds.Tables["ClaimDataTable"].Rows);
            // An empty filter sorted by AdjActivityId puts activity 1 at index 0 and activity 2 at
            // index 1.
            var activities = ds.Tables["ActivityDataTable"].Select("", "AdjActivityId");
            Assert.Equal(KnownGuid, activities[1]["AdjActivityGuid"]);
            var given = (byte[])activities[0]["AdjActivityGuid"];
            Assert.Equal(16, given.Length);
            // The GUID handed out for activity 1 must also have been stored in the table.
            Assert.Equal(given, Sql("SELECT AdjActivityGuid FROM AdjActivity WHERE AdjActivityId = 1"));
            // A second read must return the stored GUID rather than a new one.
            Assert.Equal(given, service.GetClaim("ann", "pw", "AB1001", 0).Tables["ActivityDataTable"].Select("AdjActivityId = 1")[0]["AdjActivityGuid"]);
        }

        [Fact]
        public void ClaimsTheUserMayNotSeeAreNeitherGivenNorUpdated()
        {
            // Claim 1003 belongs to bob and 1002 is closed, so neither is returned to ann, and
            // Update on 1003 reports false.
            Assert.Null(service.GetClaim("ann", "pw", "AB1003", 0));
            Assert.Null(service.GetClaim("ann", "pw", "AB1002", 0));
            Assert.False(service.Update("ann", "pw", "AB1003", 0, new DataSet()));
        }

        [Fact]
        public void GetClosedStatusTellsNotFoundOpenClosedAndReassigned()
        {
            // No claim 9999 exists, so bFound is false.
            Assert.False(service.GetClosedStatus("ann", "pw", "AB9999", 0).bFound);
            var open = service.GetClosedStatus("ann", "pw", "AB1001", 0);
            Assert.True(open.bFound);
            Assert.False(open.bClosed || open.bReassigned);
            var closed = service.GetClosedStatus("ann", "pw", "AB1002", 0);
            Assert.True(closed.bClosed && !closed.bReassigned);
            Assert.Equal(new DateTime(2026, 2, 3), closed.dateClosed);
            // Claim 1003 is open but belongs to another adjuster, so it counts as closed and
            // reassigned, with today's date as dateClosed.
            var reassigned = service.GetClosedStatus("ann", "pw", "AB1003", 0);
            Assert.True(reassigned.bClosed && reassigned.bReassigned);
            Assert.Equal(DateTime.Today, reassigned.dateClosed);
        }

        /// <summary>
        /// Builds the DataSet shape that Update reads. The Claim table pairs each date with a Dirty
        /// flag and adds FileNumber and OpenCount, and there is one Activity row keyed by
        /// ForeignId.
        /// </summary>
        static DataSet Updates(string FileNumber, Guid ForeignId)
        {
            var ds = new DataSet();
            var claim = ds.Tables.Add("Claim");
            foreach (string name in new[] { "Contacted", "Appointment", "Inspected", "Reserves" })
            {
                claim.Columns.Add(name, typeof(DateTime));
                claim.Columns.Add(name + "Dirty", typeof(bool));
            }
            claim.Columns.Add("FileNumber");
            claim.Columns.Add("OpenCount", typeof(int));
            // Contacted is dirty and Appointment is not, so only Contacted should be written.
            claim.Rows.Add(new DateTime(2026, 3, 1), true, new DateTime(2026, 3, 2), false, null, false, null, false, FileNumber, 0);
            var activity = ds.Tables.Add("Activity");
            activity.Columns.Add("FileNumber");
            activity.Columns.Add("ForeignId", typeof(Guid));
            activity.Columns.Add("DateTime", typeof(DateTime));
            activity.Columns.Add("Description");
            activity.Rows.Add(FileNumber, ForeignId, new DateTime(2026, 3, 4, 10, 30, 0), "called");
            return ds;
        }

        [Fact]
        public void UpdateWritesDirtyClaimFieldsAndActivities()
        {
            // The first activity's ForeignId equals KnownGuid, so it should overwrite activity 2.
            // The added row has a new GUID, so it should become a new activity numbered from the
            // counter.
            var ds = Updates("AB1001", new Guid(KnownGuid));
            ds.Tables["Activity"].Rows.Add("AB1001", Guid.NewGuid(), new DateTime(2026, 3, 5), "visited");
            Assert.True(service.Update("ann", "pw", "AB1001", 0, ds));

            // Writing Contacted clears ContactedExported. Appointment was not dirty, so it stays
            // NULL and AppointmentExported keeps its seeded value.
            Assert.Equal(new DateTime(2026, 3, 1), Sql("SELECT Contacted FROM ClaimStatus WHERE ClaimId = 1001"));
            Assert.Equal(DBNull.Value, Sql("SELECT ContactedExported FROM ClaimStatus WHERE ClaimId = 1001"));
            Assert.Equal(DBNull.Value, Sql("SELECT Appointment FROM ClaimStatus WHERE ClaimId = 1001"));
            Assert.Equal(new DateTime(2026, 1, 1), Sql("SELECT AppointmentExported FROM ClaimStatus WHERE ClaimId = 1001"));
            Assert.Equal("called", Sql("SELECT Description FROM AdjActivity WHERE AdjActivityPub = 'AB' AND AdjActivityId = 2"));
            // The new activity takes its pub and id from LocalCounter (HO, 7) and the adjuster id
            // from ann.
            Assert.Equal("visited", Sql("SELECT Description FROM AdjActivity WHERE AdjActivityPub = 'HO' AND AdjActivityId = 7 AND AdjusterId = 1"));
            Assert.Equal(8, Convert.ToInt32(Sql("SELECT Counter FROM LocalCounter")));

            // A reopened row with OpenCount 1 is added, and the Claim row below names it while the
            // call passes ReopenCount 0. The test expects Update to return true while leaving that
            // row's Contacted NULL.
            Sql("INSERT INTO ClaimStatus(ClaimPub, ClaimId, OpenCount, Closed) VALUES ('AB', 1001, 1, '2026-01-15')");
            var rowOfAnotherCount = Updates("AB1001", Guid.NewGuid());
            rowOfAnotherCount.Tables["Claim"].Rows[0]["OpenCount"] = 1;
            Assert.True(service.Update("ann", "pw", "AB1001", 0, rowOfAnotherCount));
            Assert.Equal(DBNull.Value, Sql("SELECT Contacted FROM ClaimStatus WHERE ClaimId = 1001 AND OpenCount = 1"));
        }

        [Fact]
        public void UpdateRefusesRowsOfAnotherClaim()
        {
            // A Claim row whose FileNumber differs from the call's raises ApplicationException
            // instead of returning false.
            var ex = Assert.Throws<ApplicationException>(() => service.Update("ann", "pw", "AB1001", 0, Updates("AB1003", Guid.NewGuid())));
            Assert.Equal("File numbers for update do not match.", ex.Message);
            var ds = Updates("AB1001", Guid.NewGuid());
            // A mismatched FileNumber on an activity row is refused in the same way.
            ds.Tables["Activity"].Rows[0]["FileNumber"] = "AB1003";
            Assert.Throws<ApplicationException>(() => service.Update("ann", "pw", "AB1001", 0, ds));
        }

        [Fact]
        public void EveryOperationRefusesAWrongSignIn()
        {
            // Covers a wrong password and an unknown user; GetVersion is left out because it takes
            // no credentials.
            foreach (string[] user in new[] { new[] { "ann", "wrong" }, new[] { "nobody", "pw" } })
            {
                Action[] calls = {
                    () => service.GetOpenClaimList(user[0], user[1]),
                    () => service.GetClaim(user[0], user[1], "AB1001", 0),
                    () => service.GetClosedStatus(user[0], user[1], "AB1001", 0),
                    () => service.Update(user[0], user[1], "AB1001", 0, new DataSet())
                };
                foreach (var call in calls)
                    Assert.Equal("invalid username or password", Assert.Throws<FaultException>(call).Message);
            }
        }

        [Fact]
        public void TheHostServesTheServiceOverHttp()
        {
            // Starts the host under mono with stdin and stdout redirected, so the test can read
            // its address and later tell it to stop.
            var start = new ProcessStartInfo("mono", "CATOrganizerHost.exe") { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var host = Process.Start(start))
            {
                // The host's first output line is expected to contain the endpoint address;
                // everything from "http" onward is used as the URI.
                string line = host.StandardOutput.ReadLine();
                var factory = new ChannelFactory<ICATOrganizerService>(new BasicHttpBinding(), line.Substring(line.IndexOf("http")));
                var client = factory.CreateChannel();
                Assert.Equal(2, client.GetVersion());
                Assert.Single(client.GetOpenClaimList("ann", "pw").Tables["ClaimListDataTable"].Rows);
                factory.Close();
                // An empty input line asks the host to stop; it must exit within ten seconds.
                host.StandardInput.WriteLine();
                Assert.True(host.WaitForExit(10000));
            }
        }
    }
}
