/*
 * Loads a JSON file into a dictionary with four keys: DetailedLog, HostName, Interval and
 * LmLogPath. Each key holds the text form of the matching top-level property.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace EvnoTec.NLAT.Utils
{
    public class CfgHelper
    {
        public static Dictionary<string, string> ReadCfg(string filename)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict["DetailedLog"] = "";
            dict["HostName"] = "";
            dict["Interval"] = "";
            dict["LmLogPath"] = "";

            using (StreamReader file = File.OpenText(filename))
            {
                using (JsonTextReader reader = new JsonTextReader(file))
                {
                    JObject cfg = (JObject)JToken.ReadFrom(reader);
                    // Every key must exist in the file: a missing property gives null here, and
                    // ToString throws. So the empty defaults never reach the caller.
                    dict["DetailedLog"] = cfg["DetailedLog"].ToString();
                    dict["HostName"] = cfg["HostName"].ToString();
                    dict["Interval"] = cfg["Interval"].ToString();
                    dict["LmLogPath"] = cfg["LmLogPath"].ToString();
                }
            }
            return dict;
        }
    }
}
