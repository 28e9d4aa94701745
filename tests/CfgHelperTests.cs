/*
 * Checks that CfgHelper.ReadCfg turns a JSON file into a string dictionary holding DetailedLog,
 * HostName, Interval and LmLogPath, and that a missing key makes it throw.
 */
using System;
using System.IO;
using EvnoTec.NLAT.Utils;
using Xunit;

namespace EvnoTec.NLAT.Tests
{
    public class CfgHelperTests
    {
        static string WriteCfg(string json)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, json);
            return path;
        }

        [Fact]
        public void ReadCfgReadsTheFourSettings()
        {
            var cfg = CfgHelper.ReadCfg(WriteCfg("{\"DetailedLog\": \"true\", \"HostName\": \"lic-server\", \"Interval\": 30, \"LmLogPath\": \"/var/log/lm.log\"}"));

            Assert.Equal("true", cfg["DetailedLog"]);
            Assert.Equal("lic-server", cfg["HostName"]);
            // The numeric Interval 30 comes back as the string "30".
            Assert.Equal("30", cfg["Interval"]);
            Assert.Equal("/var/log/lm.log", cfg["LmLogPath"]);
        }

        [Fact]
        public void ReadCfgThrowsOnAMissingKey()
        {
            string path = WriteCfg("{\"DetailedLog\": \"true\", \"HostName\": \"lic-server\", \"Interval\": 30}");

            // Leaving out LmLogPath surfaces as a NullReferenceException rather than a dedicated
            // error.
            Assert.Throws<NullReferenceException>(() => CfgHelper.ReadCfg(path));
        }
    }
}
