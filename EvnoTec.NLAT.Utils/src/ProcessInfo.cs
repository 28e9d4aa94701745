/*
 * Plain data types describe feature checkouts: users with the applies they hold, features split
 * into versions that carry usages, borrow records, snapshots of added and removed usages,
 * per-version totals and parsed log lines. ApplyInfo and UsageInfo define their own sort order and
 * equality. ZW3DProductDefinition gives each known module one bit of a ulong, so a module set
 * becomes a number, and names a product when that number equals one product's mask.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvnoTec.NLAT.Utils
{
    public class UserDetail
    {
        /// <summary>
        /// Applies starts empty, and TotalTime and Deviation stay zero until a caller sets them.
        /// </summary>
        public UserDetail(string name, string ip, string ipv6)
        {
            UserName = name;
            IP = ip;
            IPv6 = ipv6;
            Applies = new List<ApplyInfo>();
        }
        public string UserName { get; set; }
        public string IP { get; set; }
        public string IPv6 { get; set; }
        public TimeSpan TotalTime { get; set; }
        public double Deviation { get; set; }
        public List<ApplyInfo> Applies { get; set; }
    }

    public class ApplyInfo : IComparable
    {
        public ApplyInfo(string fea, string ver, DateTime st, DateTime ed, string exp)
        {
            Feature = fea;
            Version = ver;
            Start = st;
            End = ed;
            BorrowExpiry = exp;
        }

        /// <summary>
        /// Orders by Feature, then Version, both culture-sensitive and ignoring case, then Start,
        /// then End; the first nonzero step decides. Times are compared as text in
        /// DBHelper.TimeStampFormat, so they sort in time order only when that format runs from
        /// year down to smaller units. obj must be an ApplyInfo: anything else makes pii null and
        /// the next line throws NullReferenceException.
        /// </summary>
        public int CompareTo(object obj)
        {
            try
            {
                ApplyInfo pii = obj as ApplyInfo;
                int result = String.Compare(this.Feature, pii.Feature, true);
                if (result == 0)
                {
                    result = String.Compare(this.Version, pii.Version, true);
                    if (result == 0)
                    {
                        result = String.Compare(
                            this.Start.ToString(DBHelper.TimeStampFormat),
                            pii.Start.ToString(DBHelper.TimeStampFormat),
                            true);
                        if (result == 0)
                        {
                            result = String.Compare(
                                this.End.ToString(DBHelper.TimeStampFormat),
                                pii.End.ToString(DBHelper.TimeStampFormat),
                                true);
                        }
                    }
                }
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Unlike CompareTo, this matches Feature and Version with case and Start and End as exact
        /// DateTime values, so "cad" and "CAD" sort as equal yet are not Equals. BorrowExpiry is
        /// not compared, and a non-ApplyInfo argument, null included, throws
        /// NullReferenceException.
        /// </summary>
        public override bool Equals(object obj)
        {
            ApplyInfo pii = obj as ApplyInfo;
            return this.Feature == pii.Feature &&
                    this.Version == pii.Version &&
                    this.Start == pii.Start &&
                    this.End == pii.End;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public string Feature { get; set; }
        public String Version { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string BorrowExpiry { get; set; }
    }

    public class FeatureInfo
    {
        /// <summary>
        /// Counts are stored as passed in; IssuedVersions is a public field, not a property, and
        /// starts as an empty list.
        /// </summary>
        public FeatureInfo(string fea, int issued, int used)
        {
            this.Feature = fea;
            this.IssuedNum = issued;
            this.UsedNum = used;
            this.IssuedVersions = new List<VersionInfo>();
        }
        public string Feature { get; set; }
        public int IssuedNum { get; set; }
        public int UsedNum { get; set; }
        public List<VersionInfo> IssuedVersions;
    }

    public class VersionInfo
    {
        /// <summary>
        /// Only the feature is known here: Version, Vendor and Type stay null, Expiry stays
        /// DateTime.MinValue, and IssuedNum is 0.
        /// </summary>
        public VersionInfo(string fea)
        {
            this.Feature = fea;
            this.IssuedNum = 0;
            this.Usages = new List<UsageInfo>();
        }
        public VersionInfo(BorrowInfo binfo)
        {
            this.Feature = binfo.Feature;
            this.Version = binfo.Version;
            this.Expiry = binfo.LicenseExpiry;
            // The issued count is Hybrid plus one per user borrow. Hybrid starts at -1 in
            // BorrowInfo, so a record with Hybrid never set and 3 borrows gives 3 + (-1) = 2.
            this.IssuedNum = binfo.Hybrid + binfo.UserBorrows.Count;
            this.Usages = new List<UsageInfo>();
        }
        public string Feature { get; set; }
        public string Version { get; set; }
        public string Vendor { get; set; }
        public DateTime Expiry { get; set; }
        public string Type { get; set; }
        public int IssuedNum { get; set; }
        public List<UsageInfo> Usages { get; set; }
    }

    public class UsageInfo : IComparable
    {
        public UsageInfo(string user,
            string pc,
            FeatureInfo fi,
            string ver,
            string id,
            string ipv4,
            string ipv6,
            string start,
            string exp)
        {
            this.User = user;
            this.PcName = pc;
            this.FInfo = fi;
            this.Version = ver;
            this.Id = id;
            this.IPv4 = ipv4;
            this.IPv6 = ipv6;
            // Start keeps the given text and is only parsed when CompareTo runs.
            this.Start = start;
            // A blank or whitespace expiry becomes DateTime.MaxValue, later than any real date.
            // Other text is parsed with the invariant culture, and text it cannot read throws
            // FormatException from the constructor.
            if (string.IsNullOrWhiteSpace(exp))
            {
                Expiry = DateTime.MaxValue;
            }
            else
            {
                this.Expiry = DateTime.Parse(exp, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Orders by PcName ignoring case, then by Start parsed with the invariant culture, and
        /// returns only -1, 0 or 1; "pc-a" and "PC-A" tie, so the earlier start comes first. Start
        /// is parsed at every comparison, so an unreadable start throws FormatException mid-sort.
        /// User, Version and Id play no part, so two usages on one machine at one instant compare
        /// as 0.
        /// </summary>
        public int CompareTo(object obj)
        {
            try
            {
                UsageInfo ui = obj as UsageInfo;
                int result = String.Compare(this.PcName, ui.PcName, true);
                if (result > 0)
                {
                    return 1;
                }
                else if (result == 0)
                {
                    DateTime sourceT = DateTime.Parse(this.Start, System.Globalization.CultureInfo.InvariantCulture);
                    DateTime desT = DateTime.Parse(ui.Start, System.Globalization.CultureInfo.InvariantCulture);
                    if (sourceT > desT)
                    {
                        return 1;
                    }
                    else if (sourceT == desT)
                    {
                        return 0;
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    return -1;
                }

            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Compares User, PcName, Version, Id, the Start text and Expiry exactly and with case,
        /// ignoring FInfo and both addresses. One instant written two ways is unequal here, though
        /// CompareTo returns 0. A non-UsageInfo argument throws NullReferenceException.
        /// </summary>
        public override bool Equals(object obj)
        {
            UsageInfo ui = obj as UsageInfo;
            return this.User == ui.User &&
                    this.PcName == ui.PcName &&
                    this.Version == ui.Version &&
                    this.Id == ui.Id &&
                    this.Start == ui.Start &&
                    this.Expiry == ui.Expiry;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public string User { get; set; }
        public string PcName { get; set; }
        public FeatureInfo FInfo { get; set; }
        public String Version { get; set; }
        public string Id { get; set; }
        public string IPv4 { get; set; }
        public string IPv6 { get; set; }
        public string Start { get; set; }
        public DateTime Expiry { get; set; }
    }

    public class BorrowInfo
    {
        /// <summary>
        /// Hybrid is -1 and LicenseExpiry is DateTime.MinValue until set; VersionInfo adds Hybrid
        /// to the count of UserBorrows to get its issued number.
        /// </summary>
        public BorrowInfo(string fea, string ver)
        {
            this.Feature = fea;
            this.Version = ver;
            this.Hybrid = -1;
            this.UserBorrows = new List<UserBorrowInfo>();
        }
        public string Feature { get; set; }
        public String Version { get; set; }
        public int Hybrid { get; set; }
        public DateTime LicenseExpiry { get; set; }
        public List<UserBorrowInfo> UserBorrows { get; set; }
    }

    /// <summary>
    /// One user's borrow of a BorrowInfo's feature; only the count of them is read.
    /// </summary>
    public class UserBorrowInfo
    {
    }

    public class UsageChange
    {
        public UsageChange()
        {
            this.NewUsages = new List<UsageInfo>();
            this.RemovedUsages = new List<UsageInfo>();
            // Stamped with local time when the object is created, not when its lists are filled.
            this.TimeStamp = DateTime.Now;
        }

        public List<UsageInfo> NewUsages { get; set; }
        public List<UsageInfo> RemovedUsages { get; set; }
        public DateTime TimeStamp { get; set; }
    }

    public class FeatureUsage
    {
        /// <summary>
        /// The constructor takes issued, used, then borrowed counts, held as long, with Version as
        /// the second argument.
        /// </summary>
        public FeatureUsage(string fea, string ver, long issued, long used, long bo)
        {
            this.Feature = fea;
            this.Version = ver;
            this.IssuedNum = issued;
            this.UsedNum = used;
            this.BorrowedNum = bo;
        }
        public string Feature { get; set; }
        public long IssuedNum { get; set; }
        public long UsedNum { get; set; }
        public long BorrowedNum { get; set; }
        public string Version{ get; set; }
    }

    public class LostInfo
    {
        public LostInfo(string _pc, string _fea, string _ver, DateTime _exp)
        {
            this.PcName = _pc;
            this.Feature = _fea;
            this.Version = _ver;
            this.Expiry = _exp;
        }
        public string PcName { get; set; }
        public string Feature { get; set; }
        public string Version { get; set; }
        public DateTime Expiry { get; set; }
    }
    public class LmLogItem
    {
        public LmLogItem(string name, string time, string date, string action, string errMsg)
        {
            this.name = name;
            this.time = time;
            this.date = date;
            this.action = action;
            this.errMsg = errMsg;
        }
        /// <summary>
        /// The constructor leaves timestamp unset, so it stays DateTime.MinValue until a caller
        /// assigns it, apart from the time and date text.
        /// </summary>
        public DateTime timestamp;
        /// <summary>
        /// These empty defaults are overwritten by the constructor, so a null argument leaves the
        /// field null.
        /// </summary>
        public string name = "";
        public string time = "";
        public string date = "";
        public string action = "";
        public string errMsg = "";
    }

    public class ZW3DProductDefinition
    {
        /// <summary>
        /// Each module's position is its bit: entry i stands for 2^i, so ZW3D_BASE_MODULES is 1 and
        /// ZW3D_FTI_ADVANCE, the 34th, is 2^33. Inserting, removing or reordering entries moves the
        /// bit of every later module and so changes the mask of every product built from them.
        /// </summary>
        public static string[] Modules =
        {
            "ZW3D_BASE_MODULES",
            "ZW3D_DIRECT_OPEN",
			"ZW3D_ADVANCED_MODELING",
			"ZW3D_SHEET_METAL",
			"ZW3D_POINT_CLOUD",
			"ZW3D_WELDING",
			"ZW3D_ZWMOLD",
			"ZW3D_ELECTRODE",
			"ZW3D_2AXIS_TURNING",
			"ZW3D_2AXIS_MILLING",
			"ZW3D_3AXIS_MILLING",
			"ZW3D_ACADEMIC_BASE_MODULES",
			"ZW3D_5AXIS_MILLING",
			"ZW3D_STRUCTURE_DESIGN",
			"ZW3D_SIM_STATIC_PART",
			"ZW3D_SIM_STATIC_ASSY",
			"ZW3D_HARNESS",
			"ZW3D_ECAD_MCAD",
			"ZW3D_PIPING",
			"ZW3D_FULL_MACH_SL",
			"ZW3D_JT",
			"ZW3D_KEYSHOT",
			"ZW3D_METAS",
			"ZW3D_MOTION",
			"ZW3D_MOTORWIZARD",
			"ZW3D_PARTSOLUTIONS",
			"ZW3D_SIM_FLUID",
			"ZW3D_STRUCTURAL_PRO",
			"ZW3D_STRUCTURAL_STD",
			"ZW3D_TRANSLATOR_2D",
			"ZW3D_VOLUMILL",
			"ZW3D_VOLUMILL_3X",
			"ZW3D_FTI_BASIC",
			"ZW3D_FTI_ADVANCE",
        };

        /// <summary>
        /// Names here need not be in Modules: ZW3D_VOL2X has no bit, and GetModuleEnum gives 0 for
        /// it.
        /// </summary>
        public static string[] IgnoredModules =
        {
            "ZW3D_JT",
            "ZW3D_TRANSLATOR_2D",
            "ZW3D_PARTSOLUTIONS",
            "ZW3D_VOL2X",
            "ZW3D_VOLUMILL_2X",
            "ZW3D_VOL2X_VOL3X",
			"ZW3D_FULL_MACH_SL",
			"ZW3D_KEYSHOT",
			"ZW3D_Motion"
        };


        /// <summary>
        /// GetProductName compares masks, so name order within a list does not matter, and a
        /// product matches only on exactly its bits; ZW3D_2X is 1 + 2 + 256 + 512 = 771. ZW3D_ALL
        /// holds the Modules array itself, so its mask is all 34 bits, 2^34 - 1. Modules is
        /// declared above, so it is already set when this table is built.
        /// </summary>
        public static Dictionary<string, string[]> ProductModules = new Dictionary<string, string[]>
        {
            {
                "ZW3D_LITE",
                new string[]{
                    "ZW3D_BASE_MODULES",
                    "ZW3D_DIRECT_OPEN",
                }
            },
            {
                "ZW3D_STD",
                new string[]{
                    "ZW3D_BASE_MODULES",
                    "ZW3D_DIRECT_OPEN",
                    "ZW3D_ADVANCED_MODELING",
                    "ZW3D_SHEET_METAL",
                    "ZW3D_POINT_CLOUD",
                    "ZW3D_WELDING",
					"ZW3D_STRUCTURE_DESIGN",
					"ZW3D_SIM_STATIC_PART",
                }
            },
            {
                "ZW3D_PRO",
                new string[]{
                    "ZW3D_BASE_MODULES",
                    "ZW3D_DIRECT_OPEN",
                    "ZW3D_ADVANCED_MODELING",
                    "ZW3D_SHEET_METAL",
                    "ZW3D_POINT_CLOUD",
                    "ZW3D_WELDING",
                    "ZW3D_ZWMOLD",
                    "ZW3D_ELECTRODE",
					"ZW3D_PIPING",
					"ZW3D_STRUCTURE_DESIGN",
					"ZW3D_SIM_STATIC_PART",
                }
            },
            {
                "ZW3D_PRE",
                new string[]{
                    "ZW3D_BASE_MODULES",
                    "ZW3D_DIRECT_OPEN",
                    "ZW3D_ADVANCED_MODELING",
                    "ZW3D_SHEET_METAL",
                    "ZW3D_POINT_CLOUD",
                    "ZW3D_WELDING",
                    "ZW3D_ZWMOLD",
                    "ZW3D_2AXIS_TURNING",
                    "ZW3D_2AXIS_MILLING",
                    "ZW3D_3AXIS_MILLING",
                    "ZW3D_ELECTRODE",
                }
            },
            {
                "ZW3D_2X",
                new string[]{
                    "ZW3D_BASE_MODULES",
                    "ZW3D_DIRECT_OPEN",
                    "ZW3D_2AXIS_TURNING",
                    "ZW3D_2AXIS_MILLING",
                }
            },
            {
                "ZW3D_3X",
                new string[]{
                    "ZW3D_BASE_MODULES",
                    "ZW3D_DIRECT_OPEN",
                    "ZW3D_2AXIS_TURNING",
                    "ZW3D_2AXIS_MILLING",
                    "ZW3D_3AXIS_MILLING",
                }
            },
            {
                "ZW3D_LITE_MINI",
                new string[]{
                    "ZW3D_BASE_MODULES",
                }
            },
            {
                "ZW3D_3X_5X",
                new string[]{
                    "ZW3D_BASE_MODULES",
                    "ZW3D_DIRECT_OPEN",
                    "ZW3D_2AXIS_TURNING",
                    "ZW3D_2AXIS_MILLING",
                    "ZW3D_3AXIS_MILLING",
                    "ZW3D_5AXIS_MILLING",
                }
            },
            {
                "ZW3D_PRE_5X",
                new string[]{
                    "ZW3D_BASE_MODULES",
                    "ZW3D_DIRECT_OPEN",
                    "ZW3D_ADVANCED_MODELING",
                    "ZW3D_SHEET_METAL",
                    "ZW3D_POINT_CLOUD",
                    "ZW3D_WELDING",
                    "ZW3D_ZWMOLD",
                    "ZW3D_2AXIS_TURNING",
                    "ZW3D_2AXIS_MILLING",
                    "ZW3D_3AXIS_MILLING",
                    "ZW3D_ELECTRODE",
                    "ZW3D_5AXIS_MILLING",
                }
            },
            {
                "ZW3D_EDU_PRE",
                new string[]{
                    "ZW3D_ACADEMIC_BASE_MODULES",
                    "ZW3D_DIRECT_OPEN",
                    "ZW3D_ADVANCED_MODELING",
                    "ZW3D_SHEET_METAL",
                    "ZW3D_POINT_CLOUD",
                    "ZW3D_WELDING",
                    "ZW3D_ZWMOLD",
                    "ZW3D_2AXIS_TURNING",
                    "ZW3D_2AXIS_MILLING",
                    "ZW3D_3AXIS_MILLING",
                    "ZW3D_ELECTRODE",
                }
            },
			{
				"ZW3D_ADV",
				new string[]{
					"ZW3D_BASE_MODULES",
					"ZW3D_DIRECT_OPEN",
					"ZW3D_ADVANCED_MODELING",
					"ZW3D_SHEET_METAL",
					"ZW3D_POINT_CLOUD",
					"ZW3D_WELDING",
					"ZW3D_STRUCTURE_DESIGN",
					"ZW3D_SIM_STATIC_PART",
					"ZW3D_SIM_STATIC_ASSY",
					"ZW3D_ECAD_MCAD",
					"ZW3D_PIPING",
					"ZW3D_HARNESS",
					"ZW3D_MOTION",
				}
			},
			{
				"ZW3D_ALL",
				Modules
			},
		};
        /// <summary>
        /// Matches the exact, case-sensitive name and returns 2^i for its index, so
        /// ZW3D_3AXIS_MILLING at index 10 gives 1024. An unknown name gives 0. Math.Pow returns a
        /// double, which holds each power up to 2^33 exactly.
        /// </summary>
        public static ulong GetModuleEnum(string module)
        {
            for (int i = 0; i < Modules.Length; i++)
            {
                if (module == Modules[i])
                {
                    return Convert.ToUInt64(Math.Pow(2, i));
                }
            }
            return 0;
        }

        /// <summary>
        /// Walks Modules rather than the list, so each known module adds its bit once however often
        /// it appears, and unknown names add nothing. {BASE_MODULES, DIRECT_OPEN, BASE_MODULES}
        /// gives 1 + 2 = 3. A null list throws ArgumentNullException from Contains.
        /// </summary>
        public static ulong GetModuleEnum(string[] moduleList)
        {
            ulong sum = 0;
            for (int i = 0; i < Modules.Length; i++)
            {
                if (moduleList.Contains(Modules[i]))
                {
                    sum += Convert.ToUInt64(Math.Pow(2, i));
                }
            }
            return sum;
        }

        /// <summary>
        /// Recomputes each product's mask and returns the key whose mask equals num. A mask with a
        /// bit extra or missing, such as 7 for ZW3D_LITE plus ZW3D_ADVANCED_MODELING, matches no
        /// product and gives "".
        /// </summary>
        public static string GetProductName(ulong num)
        {
            foreach (var one in ProductModules)
            {
                if (num == GetModuleEnum(one.Value))
                {
                    return one.Key;
                }
            }
            return "";
        }
    }
}
