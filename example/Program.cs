/*
 * Loads the NLAT.json settings from beside the executable and prints them. It then builds one
 * licence sample for feature CAD_BASE with two checkouts and writes it through a writable
 * DBHelper. Finally it reopens the same file read-only and prints the per-feature usage and the
 * usage summary for a day either side of now. The database path is args[0], so running without an
 * argument throws once the first helper is opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EvnoTec.NLAT.Utils;

namespace EvnoTec.NLAT.Example
{
    /// <summary>
    /// Reads the shipped settings, records one sample of two users into the usage database named on
    /// the command line, and prints what the database gives back.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Dictionary<string, string> cfg = CfgHelper.ReadCfg(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NLAT.json"));
            foreach (var kv in cfg)
            {
                Console.WriteLine("{0} = {1}", kv.Key, kv.Value);
            }

            // One instant is used both as the sample time of every write and as the centre of the
            // read range, so the rows just written fall inside that range.
            DateTime now = DateTime.Now;
            FeatureInfo fi = new FeatureInfo("CAD_BASE", 5, 2);
            // The version carries the feature's issued count of 5.
            VersionInfo vi = new VersionInfo(fi.Feature) { Version = "2024", IssuedNum = fi.IssuedNum };
            // The two checkouts started one hour and five minutes before the sample instant,
            // written in DBHelper.TimeStampFormat.
            vi.Usages.Add(new UsageInfo("alice", "pc-alice", fi, "2024", "101", "127.0.0.1", "", now.AddHours(-1).ToString(DBHelper.TimeStampFormat), ""));
            vi.Usages.Add(new UsageInfo("bob", "pc-bob", fi, "2024", "102", "127.0.0.2", "", now.AddMinutes(-5).ToString(DBHelper.TimeStampFormat), ""));
            // With true, the writes persist. A helper opened with false rolls its writes back,
            // which is why this one is disposed before the read-only helper below opens the file.
            using (DBHelper db = new DBHelper(args[0], true))
            {
                // The feature row is written first, then one usage row per checkout, all stamped
                // with the same instant.
                db.write2FeatureTable(vi, now);
                foreach (UsageInfo ui in vi.Usages)
                {
                    db.write2UsageTable(ui, now);
                }
            }

            using (DBHelper db = new DBHelper(args[0], false))
            {
                foreach (FeatureUsage fu in db.readFeatureUsage())
                {
                    Console.WriteLine("{0} {1}: issued {2}, used {3}, borrowed {4}", fu.Feature, fu.Version, fu.IssuedNum, fu.UsedNum, fu.BorrowedNum);
                }
                List<String> props = new List<String>();
                // readUsageSummary fills props with column names that are also the property names
                // of each returned row object.
                List<Object> rows = db.readUsageSummary(now.AddDays(-1), now.AddDays(1), props);
                Console.WriteLine(String.Join(" | ", props));
                foreach (Object row in rows)
                {
                    // Each row is read by reflection through those names, so the printed values
                    // line up with the header printed above.
                    Console.WriteLine(String.Join(" | ", props.ConvertAll(p => Convert.ToString(row.GetType().GetProperty(p).GetValue(row)))));
                }
            }
        }
    }
}
