/*
 * Exercises DBHelper against throwaway SQLite files in the temp folder. Scenario writes one fixed
 * history through a writable helper and returns the path: four samples, an ended host-only
 * checkout, a lost borrow and three denials. Each test reopens that file, mostly read-only, and
 * checks one reader against numbers worked out by hand from that history. Summary turns
 * readUsageSummary's reflected rows into dictionaries so results can be compared by column name.
 * The merge tests build a fresh target, give it a sample of its own, and count rows per table
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvnoTec.NLAT.Utils;
using Xunit;

namespace EvnoTec.NLAT.Tests
{
    public class DBHelperTests
    {
        /// <summary>
        /// The sample instants are 10:00, 10:20, 10:40 and 11:30 on one day. T1 to T3 share an hour
        /// and T4 falls in the next, which the hourly bucket checks rely on.
        /// </summary>
        static readonly DateTime T1 = new DateTime(2026, 1, 5, 10, 0, 0), T2 = T1.AddMinutes(20), T3 = T1.AddMinutes(40), T4 = T1.AddMinutes(90);
        static readonly FeatureInfo Fea = new FeatureInfo("FEA", 4, 0);
        static readonly UsageInfo Alice = Usage("alice", "pc1", "2026-01-05 09:00:00");
        /// <summary>
        /// A checkout without a user name; the summary shows it by host alone, as pc2.
        /// </summary>
        static readonly UsageInfo HostOnly = Usage("", "pc2", "2026-01-05 09:30:00");
        /// <summary>
        /// Bob's checkout carries an expiry, which makes it the borrow ending 2026-01-20.
        /// </summary>
        static readonly UsageInfo Bob = Usage("bob", "pc3", "2026-01-05 10:15:00", "2026-01-20 00:00:00");

        static UsageInfo Usage(string user, string host, string start, string exp = "")
        {
            // All checkouts share version 1.0 and the loopback address, and differ only in user,
            // host, start and expiry.
            return new UsageInfo(user, host, Fea, "1.0", "", "127.0.0.1", "", start, exp);
        }

        static VersionInfo Version(string feature, int issued, int used)
        {
            VersionInfo vi = new VersionInfo(feature) { Version = "1.0", IssuedNum = issued };
            // The used argument sets how many entries Usages gets, all repeats of Alice. This is
            // how the feature row's used count is expressed.
            vi.Usages.AddRange(Enumerable.Repeat(Alice, used));
            return vi;
        }

        static void Sample(DBHelper db, DateTime ts, UsageInfo[] usages, params VersionInfo[] versions)
        {
            // Feature rows are written before usage rows, all stamped ts.
            foreach (VersionInfo vi in versions) db.write2FeatureTable(vi, ts);
            foreach (UsageInfo ui in usages) db.write2UsageTable(ui, ts);
        }

        static LmLogItem Denied(string user, DateTime ts)
        {
            // The denial time is set afterwards through the timestamp property.
            return new LmLogItem(user, "", "", "DENIED", "no licence") { timestamp = ts };
        }

        static string NewPath()
        {
            // A GUID in the name keeps every test on its own file.
            return Path.Combine(Path.GetTempPath(), "nlat-" + Guid.NewGuid().ToString("N") + ".db");
        }

        /// <summary>
        /// T1: alice and a host without user; T2: idle; T3: alice and bob (borrowed), and a second
        /// feature; T4: alice and bob, and one lost borrow. The host-only checkout ended at 10:10.
        /// Denials: carol at T1 and T3, dave at T4.
        /// </summary>
        static string Scenario()
        {
            string path = NewPath();
            using (DBHelper db = new DBHelper(path, true))
            {
                // At T1, FEA shows 2 used of 4.
                Sample(db, T1, new[] { Alice, HostOnly }, Version("FEA", 4, 2));
                Sample(db, T2, new UsageInfo[0], Version("FEA", 4, 0));
                // T3 adds FEB with 1 of 2 used, so that instant totals 3 used of 6 issued.
                Sample(db, T3, new[] { Alice, Bob }, Version("FEA", 4, 2), Version("FEB", 2, 1));
                Sample(db, T4, new[] { Alice, Bob }, Version("FEA", 4, 2));
                // Ends the host-only checkout at 10:10, between T1 and T3. This limits its time in
                // readUsedTimeSummary to 10 minutes.
                db.writeEndTime(HostOnly, "2026-01-05 10:10:00");
                // A lost borrow on pc9 expiring 2026-01-25, which readBorrowList lists after
                // bob's.
                db.write2LostTable(new LostInfo("pc9", "FEA", "1.0", new DateTime(2026, 1, 25)), T4);
                // Carol is denied twice in the first hour; dave is denied once at T4, in the next
                // hour.
                db.write2DeniedTable(Denied("carol", T1));
                db.write2DeniedTable(Denied("carol", T3));
                db.write2DeniedTable(Denied("dave", T4));
            }
            return path;
        }

        /// <summary>
        /// A copy that no helper of this process has held open, for merging.
        /// </summary>
        static string CopyOf(string path)
        {
            string copy = NewPath();
            File.Copy(path, copy);
            return copy;
        }

        static long Count(DBHelper db, string table)
        {
            // COUNT(*) comes back as a 64-bit integer, hence the cast to long.
            var reader = db.ExecuteReader("SELECT COUNT(*) FROM " + table);
            reader.Read();
            return (long)reader[0];
        }

        /// <summary>
        /// readUsageSummary's rows, each read through the property names it appends to propLst.
        /// </summary>
        static List<Dictionary<string, string>> Summary(DBHelper db, DateTime from, DateTime to)
        {
            List<String> props = new List<String>();
            List<Object> rows = db.readUsageSummary(from, to, props);
            // applyid is not among the names readUsageSummary reports, so it is added here so that
            // property is read as well.
            props.Add("applyid");
            // Every reflected value is cast to string, so these row properties must be strings.
            return rows.Select(r => props.ToDictionary(p => p, p => (string)r.GetType().GetProperty(p).GetValue(r))).ToList();
        }

        [Fact]
        public void ANewFileGetsItsTables()
        {
            using (DBHelper db = new DBHelper(NewPath(), true))
            {
                // A new file has features, usages, applies and lost, but not yet denied. Both
                // denied readers still return empty lists rather than failing.
                Assert.Equal(new[] { true, true, true, true, false },
                    new[] { "features", "usages", "applies", "lost", "denied" }.Select(db.tableExists));
                Assert.Empty(db.readDeniedSummary(T1, T4));
                Assert.Empty(db.readDeniedCount(T1, T4, Granularity.ByHour));
            }
        }

        [Fact]
        public void SamplesOfOneCheckoutShareItsAppliesRow()
        {
            using (DBHelper db = new DBHelper(Scenario(), false))
            {
                var ids = Summary(db, T1, T4).ToLookup(r => r["username"], r => r["applyid"]);

                // Alice's three samples (T1, T3, T4) all point at applies row 1 because they
                // belong to one checkout. pc2 got row 2, and bob, first seen at T3, got row 3,
                // giving 3 applies rows.
                Assert.Equal(new[] { "1", "1", "1" }, ids["alice@pc1"]);
                Assert.Equal(new[] { "2" }, ids["pc2"]);
                Assert.Equal(new[] { "3", "3" }, ids["bob@pc3"]);
                Assert.Equal(3, Count(db, "applies"));
            }
        }

        [Fact]
        public void ReadUsageSummaryNamesItsColumnsAndShowsAHostWithoutUser()
        {
            using (DBHelper db = new DBHelper(Scenario(), false))
            {
                List<String> props = new List<String>();
                // Even a one-instant range fills props with nine names in display order, without
                // applyid.
                db.readUsageSummary(T1, T1, props);
                Assert.Equal(new[] { "timestamp", "username", "feature", "version", "start", "end", "borrowend", "ipv4", "ipv6" }, props);

                var rows = Summary(db, T1, T3);
                // Within T1, pc2 is listed ahead of alice@pc1. A checkout with a user appears as
                // user@host.
                Assert.Equal(new[] { "pc2", "alice@pc1", "alice@pc1", "bob@pc3" }, rows.Select(r => r["username"]));
                // The first row shows the host-only checkout's end of 10:10, set by writeEndTime,
                // and empty borrowend and ipv6.
                Assert.Equal(new[] { "2026-01-05 10:00:00", "FEA", "1.0", "2026-01-05 09:30:00", "2026-01-05 10:10:00", "", "127.0.0.1", "" },
                    new[] { "timestamp", "feature", "version", "start", "end", "borrowend", "ipv4", "ipv6" }.Select(p => rows[0][p]));
                // Bob's borrow end is shown as a date only.
                Assert.Equal("2026-01-20", rows[3]["borrowend"]);
            }
        }

        [Fact]
        public void WriteEndTimeClosesTheAbsentCheckoutsButNotBorrowedOnes()
        {
            string path = Scenario();
            using (DBHelper db = new DBHelper(path, false))
            {
                // Reads the end column of one user's T4 row.
                Func<string, string> end = user => Summary(db, T4, T4).First(r => r["username"] == user)["end"];

                // With alice still present nothing is closed: alice is listed, and bob is
                // borrowed.
                db.writeEndTime("2026-01-05 12:00:00", new List<UsageInfo> { Alice });
                Assert.Equal(new[] { "", "" }, new[] { end("alice@pc1"), end("bob@pc3") });

                // With nobody present, alice's open checkout gets the end time, while borrowed bob
                // stays open.
                db.writeEndTime("2026-01-05 12:00:00", new List<UsageInfo>());
                Assert.Equal(new[] { "2026-01-05 12:00:00", "" }, new[] { end("alice@pc1"), end("bob@pc3") });
                // The end already written for the host-only checkout is not overwritten.
                Assert.Equal("2026-01-05 10:10:00", Summary(db, T1, T1)[0]["end"]);
            }
        }

        [Fact]
        public void ReadMaxAndAverageGivesEachBucketsPeakAverageUsersAndIssued()
        {
            using (DBHelper db = new DBHelper(Scenario(), false))
            {
                // Hourly buckets over ten hours yield only the two hours that hold samples.
                var rows = db.readMaxAndAverage(T1.AddHours(-5), T1.AddHours(5), Granularity.ByHour, true)
                    .Cast<Row<DateTime, DateTime, long, double, long, long>>().ToList();

                // 10:00-11:00 used 2, 0 and 3 at its instants, issued 4, 4 and 6; 11:00-12:00 used 2 of 4.
                Assert.Equal(2, rows.Count);
                // The first hour peaks at 3 at T3 and has three distinct checkouts: alice@pc1, pc2
                // and bob@pc3. The second hour holds only T4, so its peak and average are both 2.
                Assert.Equal(new object[] { T1, T1.AddHours(1), 3L, 2.5, 3L, 4L },
                    new object[] { rows[0].start, rows[0].end, rows[0].max, rows[0].average, rows[0].users, rows[0].issued });
                Assert.Equal(new object[] { T1.AddHours(1), 2L, 2.0, 2L, 4L },
                    new object[] { rows[1].start, rows[1].max, rows[1].average, rows[1].users, rows[1].issued });
            }
        }

        [Fact]
        public void ReadUsedTimeSummaryClipsEachCheckoutToTheRange()
        {
            using (DBHelper db = new DBHelper(Scenario(), false))
            {
                TimeSpan total = TimeSpan.Zero;
                // total and sd are outputs, filled through ref.
                double sd = 0;
                // Samples in 10:00-11:00 narrow it to 10:00-10:40: alice 40 min, pc2 10 min (ended), bob 25 min.
                var users = db.readUsedTimeSummary(T1, T1.AddHours(1), ref total, ref sd, false).Cast<UserDetail>().ToList();

                Assert.Equal(new[] { "alice@pc1", "pc2", "bob@pc3" }, users.Select(u => u.UserName));
                Assert.Equal(new[] { 40.0, 10.0, 25.0 }, users.Select(u => u.TotalTime.TotalMinutes));
                // 75 minutes is the sum 40 + 10 + 25.
                Assert.Equal(TimeSpan.FromMinutes(75), total);
                // In hours of the one-hour range, the mean is 25 minutes. Alice's 40 lies 0.25
                // above it, pc2's 10 lies 0.25 below, and bob sits on it. The squares sum to
                // 0.125, and the root of their mean over three users gives sd.
                Assert.Equal(0.25, users[0].Deviation, 9);
                Assert.Equal(Math.Sqrt(0.125 / 3), sd, 9);
                // Alice's first apply is clipped to T1, the range start, not her 09:00 checkout
                // start.
                Assert.Equal(T1, users[0].Applies[0].Start);
            }
        }

        [Fact]
        public void ReadFeatureUsageGivesTheLatestSampleWithItsBorrowedCount()
        {
            using (DBHelper db = new DBHelper(Scenario(), false))
            {
                // Single holds because only FEA was sampled at T4, the latest instant; FEB, seen
                // only at T3, does not appear.
                FeatureUsage fu = db.readFeatureUsage().Single();

                // 2 of 4 are used at T4, and the 1 borrowed is bob's checkout with an expiry.
                Assert.Equal(new object[] { "FEA", "1.0", 4L, 2L, 1L }, new object[] { fu.Feature, fu.Version, fu.IssuedNum, fu.UsedNum, fu.BorrowedNum });
            }
        }

        [Fact]
        public void ReadBorrowListGivesBorrowedAndLost()
        {
            using (DBHelper db = new DBHelper(Scenario(), false))
            {
                var list = db.readBorrowList();

                // Bob's borrow and the lost pc9 borrow are both listed, with their expiry dates.
                Assert.Equal(new[] { "pc3 2026-01-20", "pc9 2026-01-25" }, list.Select(u => u.PcName + " " + u.Expiry.ToString(DBHelper.DateFormat)));
            }
        }

        [Fact]
        public void ReadDeniedSummaryAndCount()
        {
            using (DBHelper db = new DBHelper(Scenario(), false))
            {
                // The inclusive range T1 to T3 catches carol's two denials; dave's at T4 lies
                // outside it.
                var denied = db.readDeniedSummary(T1, T3).Cast<Row<String, String, String>>();
                Assert.Equal(new[] { "2026-01-05 10:00:00 carol no licence", "2026-01-05 10:40:00 carol no licence" },
                    denied.Select(r => r.timestamp + " " + r.user + " " + r.reason));

                var counts = db.readDeniedCount(T1.AddHours(-5), T1.AddHours(5), Granularity.ByHour).Cast<Row<DateTime, DateTime, long, long>>();
                // The first hour has two denials by one distinct user, carol twice; the second has
                // one, by dave.
                Assert.Equal(new[] { "10:00-11:00 2/1", "11:00-12:00 1/1" },
                    counts.Select(r => r.start.ToString("HH:mm") + "-" + r.end.ToString("HH:mm") + " " + r.numDenied + "/" + r.numDistDenied));
            }
        }

        [Fact]
        public void GetTimeStampBoundaryGivesTheFirstAndLastSample()
        {
            using (DBHelper db = new DBHelper(Scenario(), false))
            {
                // The default arguments give the latest sample of alice's checkout, T4.
                Assert.Equal("2026-01-05 11:30:00", db.getTimeStampBoundary(Alice));
                // false asks for the earliest sample instead: bob's first, at T3.
                Assert.Equal("2026-01-05 10:40:00", db.getTimeStampBoundary(Bob, false));
                // Without a checkout, the latest sample overall is returned.
                Assert.Equal("2026-01-05 11:30:00", db.getTimeStampBoundary());
                // Without a checkout and with false, the earliest sample overall is returned, T1.
                Assert.Equal("2026-01-05 10:00:00", db.getTimeStampBoundary("", false, false));
            }
        }

        [Fact]
        public void MergeDbAppendsEverythingWithShiftedApplyids()
        {
            string source = Scenario();
            using (DBHelper db = new DBHelper(NewPath(), true))
            {
                // The target starts with one sample of its own, so applies row 1 is zed's and
                // merged applyids must move past it.
                Sample(db, T1, new[] { Usage("zed", "pc0", "2026-01-05 08:00:00") }, Version("FEA", 4, 1));
                db.mergeDb(CopyOf(source), false);
                db.mergeDb(CopyOf(source), false);

                // After two full merges: applies 1+3+3 = 7, usages 1+6+6 = 13, features 1+5+5 =
                // 11, lost 2, denied 6.
                Assert.Equal(new long[] { 7, 13, 11, 2, 6 }, new[] { "applies", "usages", "features", "lost", "denied" }.Select(t => Count(db, t)));
                // Alice's rows carry applyid 2 from the first merge (1 shifted past zed's row) and
                // 5 from the second (1 shifted past the four rows then present).
                Assert.Equal(new[] { "2", "2", "2", "5", "5", "5" },
                    Summary(db, T1, T4).Where(r => r["username"] == "alice@pc1").Select(r => r["applyid"]).OrderBy(id => id));
            }
        }

        [Fact]
        public void MergeDbSkippingDuplicatesAddsOnlyNewRows()
        {
            string source = Scenario();
            using (DBHelper db = new DBHelper(NewPath(), true))
            {
                Sample(db, T1, new[] { Usage("zed", "pc0", "2026-01-05 08:00:00") }, Version("FEA", 4, 1));
                db.mergeDb(CopyOf(source), true);
                db.mergeDb(CopyOf(source), true);

                // With duplicates skipped, the second merge adds nothing: 1+3 applies, 1+6 usages,
                // 1+5 features, one lost and three denials.
                Assert.Equal(new long[] { 4, 7, 6, 1, 3 }, new[] { "applies", "usages", "features", "lost", "denied" }.Select(t => Count(db, t)));
                // Alice keeps only applyid 2, from the first merge.
                Assert.Equal(new[] { "2", "2", "2" }, Summary(db, T1, T4).Where(r => r["username"] == "alice@pc1").Select(r => r["applyid"]));
            }
        }

        [Fact]
        public void MergeDbTakesASourceWithoutLostTable()
        {
            string source = Scenario();
            using (DBHelper db = new DBHelper(source, true))
            {
                // The table is dropped through a writable helper, so the removal persists in the
                // source file.
                db.ExecuteNonQuery("DROP TABLE lost;");
            }
            using (DBHelper db = new DBHelper(NewPath(), true))
            {
                db.mergeDb(CopyOf(source), false);

                // The target's own lost table stays empty instead of the merge failing.
                Assert.Equal(new long[] { 3, 6, 5, 0, 3 }, new[] { "applies", "usages", "features", "lost", "denied" }.Select(t => Count(db, t)));
            }
        }

        [Fact]
        public void WritesThroughAReadOnlyHelperRollBack()
        {
            string path = Scenario();
            using (DBHelper db = new DBHelper(path, false))
            {
                // Writes go through a helper opened with false. The fresh helper below still sees
                // only the scenario's 3 applies, 6 usages and 3 denials.
                db.write2UsageTable(Usage("eve", "pc5", "2026-01-05 11:00:00"), T4);
                db.write2DeniedTable(Denied("eve", T4));
            }
            using (DBHelper db = new DBHelper(path, false))
            {
                Assert.Equal(new long[] { 3, 6, 3 }, new[] { "applies", "usages", "denied" }.Select(t => Count(db, t)));
            }
        }
    }
}
