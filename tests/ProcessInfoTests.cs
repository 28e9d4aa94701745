/*
 * Checks the ordering, defaults and conversions of the licence data types. It covers how UsageInfo
 * and ApplyInfo lists sort, that an empty expiry means not borrowed, and how a VersionInfo is
 * built from a BorrowInfo. It also checks how ZW3DProductDefinition maps module names to bit
 * values and back to product names, and that SerializableDictionary survives an XML round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using EvnoTec.NLAT.Utils;
using Xunit;

namespace EvnoTec.NLAT.Tests
{
    public class ProcessInfoTests
    {
        static readonly FeatureInfo Fea = new FeatureInfo("FEA", 1, 0);

        static UsageInfo Usage(string pc, string start, string exp = "")
        {
            // Only the machine, start and expiry vary between these usages.
            return new UsageInfo("user", pc, Fea, "1.0", "", "", "", start, exp);
        }

        [Fact]
        public void UsagesSortByMachineIgnoringCaseThenByStart()
        {
            var list = new List<UsageInfo> {
                Usage("PC2", "2026-01-05 08:00:00"), Usage("pc1", "2026-01-05 11:00:00"), Usage("pc1", "2026-01-05 09:00:00") };

            list.Sort();

            // Machine names compare without case, so both pc1 usages sort before PC2, ordered by
            // start. Substring(11, 5) takes HH:mm out of a yyyy-MM-dd HH:mm:ss start.
            Assert.Equal(new[] { "09:00", "11:00", "08:00" }, list.Select(u => u.Start.Substring(11, 5)));
        }

        [Fact]
        public void AppliesSortByFeatureVersionStartAndEnd()
        {
            DateTime t = new DateTime(2026, 1, 5, 10, 0, 0);
            var list = new List<ApplyInfo> {
                new ApplyInfo("feb", "1", t, t, ""), new ApplyInfo("FEA", "2", t, t, ""),
                new ApplyInfo("fea", "1", t, t.AddHours(2), ""), new ApplyInfo("FEA", "1", t, t.AddHours(1), ""),
                new ApplyInfo("fea", "1", t.AddHours(-1), t, "") };

            list.Sort();

            // Feature compares without case first, then version, start and end. The three fea/FEA
            // version 1 entries order by start (9 before 10), then by end (11 before 12), and all
            // come ahead of version 2 and of feb.
            Assert.Equal(new[] { "fea1 9-10", "FEA1 10-11", "fea1 10-12", "FEA2 10-10", "feb1 10-10" },
                list.Select(a => a.Feature + a.Version + " " + a.Start.Hour + "-" + a.End.Hour));
        }

        [Fact]
        public void AnEmptyExpiryMeansNotBorrowed()
        {
            // A blank expiry gives DateTime.MaxValue; a timestamp gives its date at midnight.
            Assert.Equal(DateTime.MaxValue, Usage("pc1", "", " ").Expiry);
            Assert.Equal(new DateTime(2026, 1, 20), Usage("pc1", "", "2026-01-20 00:00:00").Expiry);
        }

        [Fact]
        public void VersionInfoFromABorrowCountsHybridAndBorrows()
        {
            var bi = new BorrowInfo("FEA", "2.0") { Hybrid = 3, LicenseExpiry = new DateTime(2027, 1, 1) };
            bi.UserBorrows.Add(new UserBorrowInfo());
            bi.UserBorrows.Add(new UserBorrowInfo());

            var vi = new VersionInfo(bi);

            // IssuedNum is 5: Hybrid 3 plus the two user borrows. The expiry comes from
            // LicenseExpiry.
            Assert.Equal(new object[] { "FEA", "2.0", new DateTime(2027, 1, 1), 5 }, new object[] { vi.Feature, vi.Version, vi.Expiry, vi.IssuedNum });
        }

        [Fact]
        public void ProductDefinitionsMapModuleBitsToProducts()
        {
            // ZW3D_SHEET_METAL maps to the value 8.
            Assert.Equal(8UL, ZW3DProductDefinition.GetModuleEnum("ZW3D_SHEET_METAL"));
            // Written in mixed case, ZW3D_Motion yields 0.
            Assert.Equal(0UL, ZW3DProductDefinition.GetModuleEnum("ZW3D_Motion"));
            // ZW3D_LITE's module list combines to 3, and 3 maps back to ZW3D_LITE.
            Assert.Equal(3UL, ZW3DProductDefinition.GetModuleEnum(ZW3DProductDefinition.ProductModules["ZW3D_LITE"]));
            Assert.Equal("ZW3D_LITE", ZW3DProductDefinition.GetProductName(3));
            // All modules together map to ZW3D_ALL.
            Assert.Equal("ZW3D_ALL", ZW3DProductDefinition.GetProductName(ZW3DProductDefinition.GetModuleEnum(ZW3DProductDefinition.Modules)));
            // A value that no product matches, such as 2, gives an empty name.
            Assert.Equal("", ZW3DProductDefinition.GetProductName(2));
            // The modules of a licence, named as in Modules, motion included.
            string[] adv = ZW3DProductDefinition.ProductModules["ZW3D_ADV"].Select(m => m.ToUpperInvariant()).ToArray();
            Assert.Equal("ZW3D_ADV", ZW3DProductDefinition.GetProductName(ZW3DProductDefinition.GetModuleEnum(adv)));
        }

        [Fact]
        public void SerializableDictionaryRoundTripsThroughXml()
        {
            var dict = new SerializableDictionary<string, int> { { "ZW3D_LITE", 3 }, { "ZW3D_STD", 7 } };
            var serializer = new XmlSerializer(typeof(SerializableDictionary<string, int>));
            var writer = new StringWriter();

            serializer.Serialize(writer, dict);
            var back = (SerializableDictionary<string, int>)serializer.Deserialize(new StringReader(writer.ToString()));

            // Assert.Equal compares the two dictionaries entry by entry.
            Assert.Equal(dict, back);
        }
    }
}
