/*
 * Records license server observations in an SQLite file and reads them back as reports. Each
 * instance opens one connection, takes a process-wide static lock and begins a transaction in its
 * constructor; after that, every command built here is bound to that transaction, and Dispose
 * commits (write mode) or rolls back (read mode) and releases the lock, so an instance must be
 * created and disposed on the same thread. Writers append feature snapshots, heartbeats tied to
 * rows of applies, lost borrows and denials, with times written as yyyy-MM-dd HH:mm:ss text so
 * they sort and compare as strings. Readers clamp a requested range to the stored data with
 * fixTimeSlot and aggregate per time bucket, per user or per latest snapshot, while mergeDb folds
 * another file in through ATTACH.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data.SQLite;
using System.Threading;
using System.Data;

namespace EvnoTec.NLAT.Utils
{
    /// <summary>
    /// SQLite database helper for license usage records
    /// </summary>
    public class DBHelper : IDisposable
    {
        /// <summary>
        /// Static, so every DBHelper in the process shares it: an instance holds it from
        /// construction until Dispose, which makes instances on different threads wait for each
        /// other, while the same thread may enter it again, as mergeDb does with its nested
        /// read-only instance.
        /// </summary>
        private static object dbLock = new object();
        private static string _formatDate = "yyyy-MM-dd";
        private static string _formatTime = "HH:mm:ss";
        /// <summary>
        /// Zero-padded fields ordered from year down to second make string order equal time order,
        /// which the range filters and the MIN and MAX queries over timestamp columns depend on;
        /// for example 09:05:03 sorts before 10:00:00 on the same day.
        /// </summary>
        private static string _formatTimeStamp = _formatDate + " " + _formatTime;

        /// <summary>
        /// date string format
        /// </summary>
        public static string DateFormat
        {
            get { return _formatDate; }
        }

        /// <summary>
        /// time string format
        /// </summary>
        public static string TimeFormat
        {
            get { return _formatTime; }
        }

        /// <summary>
        /// format of date-and-time string
        /// </summary>
        public static string TimeStampFormat
        {
            get { return _formatTimeStamp; }
        }

        /// path of sqlite db file
        private string _dbPath = null;

        /// sqlite db connnection
        private SQLiteConnection _dbConnection = null;

        /// transtion object
        private SQLiteTransaction _tran = null;

        /// whether db file is for being writing
        private bool _forWrite = true;
        
        /// count of attach ( for mering db )
        private UInt32 _attachCount = 0;

        /// <summary>
        /// Constructor : open db file
        /// </summary>
        /// <param name="dbPath">db file</param>
        /// <param name="bForWrite">whether opened for writing or reading</param>
        public DBHelper(string dbPath, bool bForWrite)
        {
            _dbPath = dbPath;
            _forWrite = bForWrite;

            // Schema creation runs only when a writer finds no file; a reader, or a writer on an
            // existing file, goes straight to the shared open below. This first connection runs
            // with no transaction yet, so each CREATE commits by itself before the lock is taken.
            if (_forWrite && !System.IO.File.Exists(_dbPath))
            {
                // create db
                SQLiteConnection.CreateFile(_dbPath);
                
                // open connection
                _dbConnection = new SQLiteConnection(buildConnectionString(_dbPath));
                _dbConnection.Open();

                // create four tables if missing
                String strCreate = formatCreateTableIfNotExists("features",
                        "timestamp CHAR(15) NOT NULL", "feature CHAR(20) NOT NULL", "version CHAR(10) NOT NULL",
                        "issued INTEGER NOT NULL DEFAULT 0", "used INTEGER NOT NULL DEFAULT 0"
                    );
                ExecuteNonQuery(strCreate);

                
                strCreate = formatCreateTableIfNotExists("usages",
                        "timestamp CHAR(15) NOT NULL", "applyid INTEGER NOT NULL"
                    );
                ExecuteNonQuery(strCreate);

                // applyid is AUTOINCREMENT and starts at 1, which lets getApplyid use 0 as its
                // not-found value; end is inserted as NULL when a session is first seen and filled
                // later by writeEndTime.
                strCreate = formatCreateTableIfNotExists("applies",
                        "applyid INTEGER PRIMARY KEY ASC AUTOINCREMENT",
                        "feature CHAR(20) NOT NULL", "version CHAR(10) NOT NULL",
                        "user NCHAR(64) NOT NULL", "host NCHAR(64) NOT NULL",
                        "start CHAR(20) NOT NULL", "end CHAR(25) NULL DEFAULT NULL",
                        "borrowend CHAR(15) NOT NULL", "ipv4 CHAR(20) NOT NULL",
                        "ipv6 CHAR(64) NOT NULL"
                    );
                ExecuteNonQuery(strCreate);

                // The denied table is not made here; write2DeniedTable and mergeDb create it when
                // first needed.
                createLostTableIfNotExists();

                // Closed so that both branches reach the single open below, which is the one that
                // starts the transaction under the lock.
                _dbConnection.Close();
            }
            else
            {
                // The connection is only configured here; it is opened under the lock below.
                _dbConnection = new SQLiteConnection(buildConnectionString(_dbPath), true);
            }

            // Taken before Open, so the whole life of the transaction is covered by the lock until
            // Dispose releases it.
            Monitor.Enter(dbLock);
            try
            {
                _dbConnection.Open();
                _tran = _dbConnection.BeginTransaction();
            }
            catch
            {
                // A constructor that throws yields no object, so Dispose can never run for it; the
                // lock is released here to avoid leaving it held by this thread.
                Monitor.Exit(dbLock);
                throw;
            }
        }

        /// <summary>
        /// close db connection
        /// </summary>
        public void Dispose()
        {
            try
            {
                // A writer keeps its inserts by committing; a reader rolls back, which also
                // discards any change made through a read-mode instance, such as a table created
                // on demand.
                if (_forWrite)
                {
                    _tran.Commit();
                }
                else
                {
                    _tran.Rollback();
                }

                _dbConnection.Close();
            }
            finally
            {
                // The lock must be released on the same thread that ran the constructor, or
                // Monitor.Exit throws.
                Monitor.Exit(dbLock);
            }
        }

        /// <summary>
        /// run query and get result set
        /// </summary>
        /// <param name="sql">select command text</param>
        /// <returns>result set</returns>
        public SQLiteDataReader ExecuteReader(String sql)
        {
            // Every ExecuteReader overload binds its command to this instance's transaction, so a
            // read sees rows written earlier through the same instance even though they are not
            // committed yet.
            SQLiteCommand cmd = new SQLiteCommand(sql, _dbConnection, _tran);
            return cmd.ExecuteReader();
        }

        /// <summary>
        /// run query and get result set
        /// </summary>
        /// <param name="cmd">command with parameters</param>
        /// <returns>result set</returns>
        public SQLiteDataReader ExecuteReader(SQLiteCommand cmd)
        {
            // The caller may build the command without a transaction, as readDeniedSummary,
            // readDeniedCount and getMaxApplyid do; it is attached here before running.
            cmd.Transaction = _tran;
            return cmd.ExecuteReader();
        }

        /// <summary>
        /// run query and get result set
        /// </summary>
        /// <param name="sql">select command text</param>
        /// <returns>result set</returns>
        public SQLiteDataReader ExecuteReader(String cmdText, SQLiteParameter[] values)
        {
            // Parameters are bound by name, so each SQLiteParameter name in values has to appear
            // as an @name in cmdText.
            SQLiteCommand cmd = new SQLiteCommand(_dbConnection);
            cmd.Transaction = _tran;
            cmd.CommandText = cmdText;
            cmd.Parameters.AddRange(values);
            return cmd.ExecuteReader();
        }

        /// <summary>
        /// execute a non-query and return affected count
        /// </summary>
        /// <param name="cmdText">sql command</param>
        /// <returns>count of affected rows or -1 if it is query</returns>
        public int ExecuteNonQuery(String sql)
        {
            // Also used while the constructor builds the schema, when _tran is still null and the
            // command runs in SQLite's autocommit mode.
            SQLiteCommand cmd = new SQLiteCommand(sql, _dbConnection, _tran);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// execute a non-query with given parameters in a db connection
        /// </summary>
        /// <param name="cmdText">sql command</param>
        /// <param name="values">parameters</param>
        /// <returns>count of affected rows or -1 if it is query</returns>
        public int ExecuteNonQuery(String cmdText, SQLiteParameter[] values)
        {
            SQLiteCommand cmd = new SQLiteCommand(_dbConnection);
            cmd.Transaction = _tran;
            cmd.CommandText = cmdText;
            cmd.Parameters.AddRange(values);
            return cmd.ExecuteNonQuery();
        }
        
        /// <summary>
        /// insert a new record into applies table
        /// </summary>
        /// <param name="feature"></param>
        /// <param name="version"></param>
        /// <param name="user"></param>
        /// <param name="host"></param>
        /// <param name="start"></param>
        /// <param name="borrowend"></param>
        /// <param name="ipv4"></param>
        /// <param name="ipv6"></param>
        /// <returns>applyid of inserted record</returns>
        private long write2AppliesTable(
            object feature, object version, object user, object host,
            object start, object end, object borrowend, object ipv4, object ipv6
        )
        {
            // Passing null for @applyid lets the AUTOINCREMENT column choose the next id.
            SQLiteCommand cmd = new SQLiteCommand(_dbConnection);
            cmd.Transaction = _tran;
            cmd.CommandText =
                "INSERT INTO applies VALUES(@applyid, @feature, @version, @user, @host, @start, @end, @borrowend, @ipv4, @ipv6);";
            cmd.Parameters.AddRange(new SQLiteParameter[]{
                new SQLiteParameter("@applyid", null),
                new SQLiteParameter("@feature", feature),
                new SQLiteParameter("@version", version),
                new SQLiteParameter("@user", user),
                new SQLiteParameter("@host", host),
                new SQLiteParameter("@start", start),
                new SQLiteParameter("@end", end),
                new SQLiteParameter("@borrowend", borrowend),
                new SQLiteParameter("@ipv4", ipv4),
                new SQLiteParameter("@ipv6", ipv6)

                    });
            cmd.ExecuteNonQuery();

            // The value returned as the applyid is the row count of applies after the insert, e.g.
            // 4 rows before the insert give 5.
            return getTableRowCount("applies");
        }

        /// <summary>
        /// insert a new record into usages table
        /// </summary>
        /// <param name="timestamp">when</param>
        /// <param name="applyid">which client</param>
        private void write2UsageTable(String timestamp, long applyid)
        {
            // The timestamp arrives as already formatted text; the public overload formats its
            // DateTime with TimeStampFormat before inserting.
            SQLiteCommand cmd = new SQLiteCommand(_dbConnection);
            cmd.Transaction = _tran;
            cmd.CommandText =
                "INSERT INTO usages VALUES(@timestamp, @applyid)";
            cmd.Parameters.AddRange(new SQLiteParameter[]{
                new SQLiteParameter("@timestamp", timestamp),
                new SQLiteParameter("@applyid", applyid),

                    });
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// write a record into usages table
        /// </summary>
        /// <param name="ui">confirmation from server side</param>
        /// <param name="ts">time when confirmation arrivals</param>
        public void write2UsageTable(UsageInfo ui, DateTime ts)
        {
            SQLiteCommand cmd = null;
            // Heartbeats of one session share one applies row: an existing row is reused when
            // user, host, feature, version, start and borrowend all match, and 0 means no row
            // does.
            long applyid = getApplyid(ui);
            if (applyid == 0)
            {
                // First sight of this session: the row is opened with end NULL, and start and
                // borrowend are normalised by formatStartTime and getBorrowEnd so later lookups
                // compare the same strings.
                cmd = new SQLiteCommand(_dbConnection);
                cmd.Transaction = _tran;
                cmd.CommandText =
                    "INSERT INTO applies VALUES(@applyid, @feature, @version, @user, @host, @start, @end, @borrowend, @ipv4, @ipv6);";
                cmd.Parameters.AddRange(new SQLiteParameter[]{
                    new SQLiteParameter("@applyid", null),
                    new SQLiteParameter("@feature", ui.FInfo.Feature),
                    new SQLiteParameter("@version", ui.Version),
                    new SQLiteParameter("@user", ui.User),
                    new SQLiteParameter("@host", ui.PcName),
                    new SQLiteParameter("@start", formatStartTime(ui.Start)),
                    new SQLiteParameter("@end", null),
                    new SQLiteParameter("@borrowend", getBorrowEnd(ui.Expiry)),
                    new SQLiteParameter("@ipv4", ui.IPv4),
                    new SQLiteParameter("@ipv6", ui.IPv6)

                        });
                cmd.ExecuteNonQuery();
                // Same row-count rule as write2AppliesTable gives the id that the usages row below
                // points at.
                applyid = getTableRowCount("applies");
            }
            
            // One usages row is added on every call, new applies row or not, so a session seen at
            // three heartbeats ends up with one applies row and three usages rows.
            cmd = new SQLiteCommand(_dbConnection);
            cmd.Transaction = _tran;
            cmd.CommandText =
                "INSERT INTO usages VALUES(@timestamp, @applyid)";
            cmd.Parameters.AddRange(new SQLiteParameter[]{
                new SQLiteParameter("@timestamp", ts.ToString(_formatTimeStamp)),
                new SQLiteParameter("@applyid", applyid),

                    });
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// write a record into features table
        /// </summary>
        /// <param name="vi">feature count confirmation from server side</param>
        /// <param name="ts">time when confirmation arrivals</param>
        public void write2FeatureTable(VersionInfo vi, DateTime ts)
        {
            // One row per feature and version per snapshot; used is the size of the usage list the
            // server reported, so summing used over rows with equal timestamp gives a snapshot's
            // total, as readMaxAndAverage does.
            SQLiteCommand cmd = new SQLiteCommand(_dbConnection);
            cmd.Transaction = _tran;
            cmd.CommandText =
                "INSERT INTO features VALUES(@timestamp, @feature, @version, @issued, @used)";
            cmd.Parameters.AddRange(new SQLiteParameter[]{
                new SQLiteParameter("@timestamp", ts.ToString(_formatTimeStamp)),
                new SQLiteParameter("@feature", vi.Feature),
                new SQLiteParameter("@version", vi.Version),
                new SQLiteParameter("@issued", vi.IssuedNum),
                new SQLiteParameter("@used", vi.Usages.Count),
                    });
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// write end time of an usage
        /// </summary>
        /// <param name="ui">usage info</param>
        /// <param name="end">end time</param>
        public void writeEndTime(UsageInfo ui, String end)
        {
            // Matches rows on the same six columns getApplyid uses without IPs; every row sharing
            // those six values receives the end time.
            String strSql =
                "UPDATE applies SET end=@end WHERE user=@user AND host=@host AND feature=@feature AND version=@version AND start=@start AND borrowend=@borrowend;";
            ExecuteNonQuery(strSql, new SQLiteParameter[]{
                new SQLiteParameter("@end", end),
                new SQLiteParameter("@user", ui.User),
                new SQLiteParameter("@host", ui.PcName),
                new SQLiteParameter("@feature", ui.FInfo.Feature),
                new SQLiteParameter("@version", ui.Version),
                new SQLiteParameter("@start", formatStartTime(ui.Start)),
                new SQLiteParameter("@borrowend", getBorrowEnd(ui.Expiry)),
                    });
        }

        /// <summary>
        /// write end time of all usage(s)
        /// </summary>
        /// <param name="end">end time</param>
        /// <param name="curUsages">usages from current confirmation</param>
        public void writeEndTime(String end, List<UsageInfo> curUsages)
        {
            String strSql = null;

            // With no current usages, every open session that is not borrowed is closed; a
            // borrowed session keeps end NULL because its borrowend holds a timestamp rather than
            // empty text.
            if (curUsages == null || curUsages.Count == 0)
            {
                strSql =
                    "UPDATE applies SET end=@end WHERE ((end is null) AND ((borrowend is '') or (borrowend is null)));";
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                bool bFirst = true;
                foreach (UsageInfo ui in curUsages)
                {
                    // Ids of current usages already in applies go into an exclusion list; a usage
                    // with no applies row gets id 0 and adds nothing.
                    long applyid = getApplyid(ui);
                    if (applyid != 0)
                    {
                        if (bFirst)
                        {
                            bFirst = false;
                        }
                        else
                        {
                            sb.Append(",");
                        }
                        sb.AppendFormat("'{0}'", applyid);
                    }
                }

                // the below valus is used for accepting absent heardbeart from users outside the company network
                // , which usually is p2p connection but not vpn.
                if (sb.Length == 0)
                {
                    strSql =
                        "UPDATE applies SET end=@end WHERE ((end is null) AND ((borrowend is '') or (borrowend is null)));";
                }
                else
                {
                    // Example: open non-borrowed ids 3, 5 and 7 with current usages mapping to 5
                    // give NOT IN ('5'), so 3 and 7 get the end time and 5 stays open.
                    strSql = String.Format(
                        "UPDATE applies SET end=@end WHERE ((end is null) AND ((borrowend is '') or (borrowend is null)) AND (applyid NOT IN ({0})));",
                        sb.ToString()
                        );
                }
            }
            
            ExecuteNonQuery(strSql, new SQLiteParameter[]{
                new SQLiteParameter("@end", end),
                    });
        }

        /// <summary>
        /// write a record into lost table
        /// </summary>
        /// <param name="li">lost info</param>
        /// <param name="ts">time when lost</param>
        public void write2LostTable(LostInfo li, DateTime ts)
        {
            // Created on demand so a file opened without this table still accepts the insert; IF
            // NOT EXISTS makes repeat calls do nothing.
            createLostTableIfNotExists();
            SQLiteCommand cmd = new SQLiteCommand(_dbConnection);
            cmd.Transaction = _tran;
            cmd.CommandText =
                "INSERT INTO lost VALUES(@timestamp, @feature, @version, @host, @borrowend)";
            cmd.Parameters.AddRange(new SQLiteParameter[]{
                new SQLiteParameter("@timestamp", ts.ToString(_formatTimeStamp)),
                new SQLiteParameter("@feature", li.Feature),
                new SQLiteParameter("@version", li.Version),
                new SQLiteParameter("@host", li.PcName),
                new SQLiteParameter("@borrowend", getBorrowEnd(li.Expiry)),
                    });
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// write a record into denied table
        /// </summary>
        /// <param name="item">log item of failure in log file</param>
        public void write2DeniedTable(LmLogItem item)
        {
            // Same on-demand creation as the lost table; a newly created file has no denied table
            // until the first denial is written or a merge runs.
            createDeniedTableIfNotExists();
            SQLiteCommand cmd = new SQLiteCommand(_dbConnection);
            cmd.Transaction = _tran;
            cmd.CommandText =
                "INSERT INTO denied VALUES(@timestamp, @user, @reason)";
            cmd.Parameters.AddRange(new SQLiteParameter[]{
                new SQLiteParameter("@timestamp", item.timestamp.ToString(_formatTimeStamp)),
                new SQLiteParameter("@user", item.name),
                new SQLiteParameter("@reason", item.errMsg),
                    });
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// get readable usage summary
        /// </summary>
        /// <param name="dtFrom">start time</param>
        /// <param name="dtTo">end time</param>
        /// <param name="propLst">property names</param>
        /// <returns>summary list</returns>
        public List<Object> readUsageSummary(DateTime dtFrom, DateTime dtTo, List<String> propLst)
        {
            // The range is narrowed to the first and last features snapshot inside it; if features
            // has no row in range, dtTo becomes DateTime.MinValue and the query below returns
            // nothing.
            fixTimeSlot(ref dtFrom, ref dtTo, "features");
            List<Object> objs = new List<Object>();
            // Timestamps are compared as text, with both bounds inclusive; the join keeps only
            // heartbeats whose applyid exists in applies.
            String cmdText = String.Format("SELECT * FROM applies, usages WHERE (applies.applyid = usages.applyid) AND ((timestamp >= '{0}') AND (timestamp <= '{1}')) ORDER BY timestamp,user,host", 
                dtFrom.ToString(_formatTimeStamp), dtTo.ToString(_formatTimeStamp));
            SQLiteDataReader reader = ExecuteReader(cmdText);
            while (reader.Read())
            {
                String user = (String)reader["user"];
                String host = (String)reader["host"];
                // A blank user falls back to the host alone, e.g. an empty user on host PC1 gives
                // PC1, otherwise u1@PC1.
                String username = String.IsNullOrWhiteSpace(user) ? host : user + "@" + host;
                String borrowend = getNullable(reader["borrowend"]);
                if (!String.IsNullOrWhiteSpace(borrowend))
                {
                    // Stored borrowend text is parsed and cut down to the date part; an empty
                    // borrowend stays empty.
                    borrowend = Convert.ToDateTime(borrowend).ToString(DateFormat);
                }
                // getNullable turns SQL NULL into empty text, which is how a still-open session's
                // end appears in the result.
                String end = getNullable(reader["end"]);
                String ipv6 = getNullable(reader["ipv6"]);

                // Values go in the order applyid, feature, version, start, end, borrowend, ipv4,
                // ipv6, timestamp, username.
                objs.Add( new Row<String, String, String, String, String, String, String, String, String, String>(
                    ((long)reader["applyid"]).ToString(), (String)reader["feature"], (String)reader["version"], 
                    (String)reader["start"], end, borrowend, (String)reader["ipv4"], ipv6,
                    (String)reader["timestamp"], username
                ));
            }
            // propLst is extended, not replaced, with nine names in an order of its own; applyid
            // is not among them.
            propLst.AddRange(new String[]{
                "timestamp" , "username", "feature", "version", "start", "end", "borrowend", "ipv4", "ipv6" //property of instance of Row
            });
            return objs;
        }
        
        /// <summary>
        /// Gets maximum and average of usage verions and active users
        /// </summary>
        /// <param name="dtFrom">start time</param>
        /// <param name="dtTo">end time</param>
        /// <param name="ga">time granularity in which usage info is aggregated</param>
        /// <returns></returns>
        public List<Object> readMaxAndAverage(DateTime dtFrom, DateTime dtTo, Granularity ga, bool bNeedIP)
        {
            fixTimeSlot(ref dtFrom, ref dtTo, "features");
            List<Object> objs = new List<Object>();

            // Buckets run from the clamped start in steps of ga, each covering cur through next
            // with both ends inclusive.
            DateTime o_dtCur = dtFrom;
            DateTime o_dtNext = getNextDate(o_dtCur, ga);
            long o_Max = 0;
            long o_Total = 0;
            long o_Count = 0;

            // The last bucket starts at or before dtTo and may reach past it, e.g. hourly buckets
            // from 08:00 with dtTo 09:30 give 08:00 to 09:00 and 09:00 to 10:00, then stop at
            // 10:00.
            while(o_dtCur <= dtTo)
            {
                String cmdText = String.Format("SELECT issued, used, timestamp FROM features WHERE ((timestamp >= '{0}') AND (timestamp <= '{1}')) ORDER BY timestamp",
                    o_dtCur.ToString(_formatTimeStamp), o_dtNext.ToString(_formatTimeStamp)); 
                SQLiteDataReader reader = ExecuteReader(cmdText);
                
                // Rows are summed per timestamp, so one snapshot that covers several features or
                // versions becomes a single total.
                Dictionary<String, long> dUsed = new Dictionary<String, long>();
                Dictionary<String, long> dIssued = new Dictionary<String, long>();
                while (reader.Read())
                {
                    String timestamp = reader["timestamp"] as String;
                    if (!dUsed.ContainsKey(timestamp))
                    {
                        dUsed.Add(timestamp, 0);
                    }
                    dUsed[timestamp] += (long)reader["used"];
                    if (!dIssued.ContainsKey(timestamp))
                    {
                        dIssued.Add(timestamp, 0);
                    }
                    dIssued[timestamp] += (long)reader["issued"];
                }

                if (dUsed.Count > 0)
                {
                    // Example: snapshot totals 0, 4 and 6 give max 6, total 10 and count 2, so the
                    // average is 5; snapshots with a zero total add nothing to the divisor.
                    o_Max = dUsed.Max(o => o.Value);
                    o_Total = dUsed.Sum(o => o.Value);
                    o_Count = dUsed.Count(o => o.Value != 0);
                }
                
                double o_Average = 0;
                if (o_Count > 0)
                {
                    o_Average = (double)o_Total / o_Count;
                }

                long o_Num = 0;
                // Counts distinct user and host pairs that sent a heartbeat in the bucket; with
                // bNeedIP the same pair seen on two addresses counts twice.
                if (bNeedIP)
                {
                    cmdText = String.Format("SELECT DISTINCT user, host, ipv4, ipv6 FROM applies, usages WHERE ((applies.applyid = usages.applyid) AND (timestamp >= '{0}') AND (timestamp <= '{1}'))",
                    o_dtCur.ToString(_formatTimeStamp), o_dtNext.ToString(_formatTimeStamp));
                }
                else
                {
                    cmdText = String.Format("SELECT DISTINCT user, host FROM applies, usages WHERE ((applies.applyid = usages.applyid) AND (timestamp >= '{0}') AND (timestamp <= '{1}'))",
                    o_dtCur.ToString(_formatTimeStamp), o_dtNext.ToString(_formatTimeStamp));
                }
                
                reader = ExecuteReader(cmdText);
                while(reader.Read())
                {
                    o_Num++;
                }

                long o_IssuedInstants = 0;
                long o_Issued = 0;
                long o_AverageIssued = 0;
                if (dIssued.Count > 0)
                {
                    // The value reported is the average issued count per instant with non-zero
                    // issued, in whole numbers. For example, issued totals of 10, 10 and 11 give
                    // 31 / 3 = 10.
                    o_IssuedInstants = dIssued.Count(o => o.Value != 0);
                    o_Issued = dIssued.Sum(o => o.Value);
                    if (o_IssuedInstants > 0)
                    {
                        o_AverageIssued = o_Issued / o_IssuedInstants;
                    }
                }
                
                // Row fields are bucket start, bucket end, max, average, distinct users and
                // average issued.
                objs.Add(new Row<DateTime, DateTime, long, double, long, long>(o_dtCur, o_dtNext, o_Max, o_Average, o_Num, o_AverageIssued));

                o_dtCur = o_dtNext;
                o_dtNext = getNextDate(o_dtCur, ga);
                // The reset is needed because a following bucket with no snapshots skips the
                // assignments above and would otherwise repeat this bucket's max, total and count.
                o_Max = o_Count = o_Total = 0;
            } // loop by hour

            return objs;
        }

        public List<Object> readUsedTimeSummary(DateTime dtFrom, DateTime dtTo, ref TimeSpan tsTotal, ref double SD, bool bNeedIP)
        {
            // Clamped against usages here, while the usage summary and max/average reports clamp
            // against features.
            fixTimeSlot(ref dtFrom, ref dtTo, "usages");
            String cmdText = "";

            if (bNeedIP)
            {
                // DISTINCT over session columns collapses the many heartbeats of one session into
                // one row; the usages timestamp only decides whether that session was seen in
                // range.
                cmdText = String.Format("SELECT DISTINCT user,host,ipv4,ipv6,start,end,feature,version,borrowend FROM usages, applies WHERE ((timestamp >= '{0}') AND (timestamp <= '{1}') AND (usages.applyid = applies.applyid)) ORDER BY host, user, ipv4, ipv6;", dtFrom.ToString(_formatTimeStamp), dtTo.ToString(_formatTimeStamp));
            }
            else
            {
                cmdText = String.Format("SELECT DISTINCT user,host,start,end,feature,version,borrowend FROM usages, applies WHERE ((timestamp >= '{0}') AND (timestamp <= '{1}') AND (usages.applyid = applies.applyid)) ORDER BY host, user;", dtFrom.ToString(_formatTimeStamp), dtTo.ToString(_formatTimeStamp));
            }
            SQLiteDataReader reader = ExecuteReader(cmdText);

            tsTotal = new TimeSpan();
            List<Object> objs = new List<Object>();
            while (reader.Read())
            {
                String user = reader["user"] as String;
                String host = reader["host"] as String;
                // Without bNeedIP the address fields stay empty, so entries group by username
                // alone.
                String ipv4 = "";
                String ipv6 = "";
                if (bNeedIP)
                {
                    ipv4 = reader["ipv4"] as String;
                    ipv6 = reader["ipv6"] as String;
                }
                TimeSpan ts = new TimeSpan();
                String username = String.IsNullOrWhiteSpace(user) ? host : user + "@" + host;
                // Entries are found by linear search on username and both addresses, so with
                // bNeedIP a user seen from two addresses gets two entries.
                UserDetail ud 
                    = (UserDetail)objs.Find(o => 
                        {
                            UserDetail t = (UserDetail)o;
                            return ((t.UserName == username) && (t.IP == ipv4) && (t.IPv6 == ipv6));
                        }
                    );
                if (ud == null)
                {
                    ud = new UserDetail(username, ipv4, ipv6);
                    objs.Add(ud);
                }

                String start = reader["start"] as String;
                String end = getNullable(reader["end"]);
                // A session with a blank start adds no time, yet its user entry has already been
                // added and counts in the average and deviation below.
                if (String.IsNullOrWhiteSpace(start))
                {
                }
                else
                {
                    
                    // Each session is clipped to the report range, and a missing end means still
                    // open, running to dtTo. Example: range 08:00 to 18:00, start 07:00 and end
                    // NULL give 08:00 to 18:00, ten hours.
                    DateTime dtBegin = Convert.ToDateTime(start);
                    DateTime dtEnd = dtTo;
                    DateTime dtFinish = String.IsNullOrWhiteSpace(end) ? dtEnd : Convert.ToDateTime(end);

                    if (dtFinish > dtEnd)
                    {
                        dtFinish = dtEnd;
                    }

                    if (dtBegin < dtFrom)
                    {
                        dtBegin = dtFrom;
                    }
                    ts += (dtFinish - dtBegin);
                    
                    String feature = reader["feature"] as String;
                    String version = reader["version"] as String;
                    String borrowend = getNullable(reader["borrowend"]);
                    ud.Applies.Add(new ApplyInfo(feature, version, dtBegin, dtFinish, borrowend));
                    
                    // ts starts at zero for each row, so each session adds only its own clipped
                    // length to its user and to the grand total.
                    ud.TotalTime += ts;
                    tsTotal = tsTotal + ts;
                }
            }
            
            foreach (UserDetail item in objs)
            {
                item.Applies.Sort(); //implements IComparable<ApplyInfo>
            }

            // The average is per user entry, in hours, and includes entries that gathered no time.
            double averageHours = tsTotal.TotalHours / objs.Count; //average time length
            SD = 0; //standard deviation
            foreach (UserDetail item in objs)
            {
                // Deviation is kept on each entry in hours, positive when the user ran above the
                // average.
                item.Deviation = item.TotalTime.TotalHours - averageHours;
                SD += Math.Pow(item.Deviation, 2);
            }
            // Population form, divided by the entry count. Example: totals of 2 h and 4 h give an
            // average of 3, deviations of -1 and +1, and SD sqrt(2/2) = 1.
            SD = Math.Sqrt(SD / objs.Count);

            return objs;
        }
  
        public List<FeatureUsage> readFeatureUsage()
        {
            // Time of the latest features snapshot; null when features is empty, in which case no
            // row matches below and an empty list is returned.
            String slot = getTimeStampBoundary("", true, false);
            String cmdText = "SELECT DISTINCT feature,version,issued,used FROM features WHERE timestamp = @slot ORDER BY feature,version;";
            SQLiteDataReader reader = ExecuteReader(cmdText, new SQLiteParameter[]{
                new SQLiteParameter("@slot", slot),
                    });

            List<FeatureUsage> list = new List<FeatureUsage>();
            while (reader.Read())
            {
                String feature = reader["feature"] as String;
                String version = reader["version"] as String;
                long issued = (long)reader["issued"];
                long used = (long)reader["used"];
                // Sessions are matched to the snapshot by exact timestamp text, so only heartbeats
                // written with the very same time string as the features rows are counted.
                cmdText = "SELECT borrowend,end FROM applies, usages WHERE (applies.applyid = usages.applyid) AND ((timestamp = @slot) AND (feature = @feature) AND (version = @version))";
                SQLiteDataReader reader2 = ExecuteReader(cmdText, new SQLiteParameter[]{
                    new SQLiteParameter("@slot", slot),
                    new SQLiteParameter("@feature", feature),
                    new SQLiteParameter("@version", version),
                        });
                long count = 0;
                while (reader2.Read())
                {
                    String borrowEnd = getNullable(reader2["borrowend"]);
                    String end = getNullable(reader2["end"]);
                    // A session counts when it has a borrow end and no end yet.
                    if ((String.IsNullOrWhiteSpace(borrowEnd) == false) && String.IsNullOrWhiteSpace(end))
                    {
                        count++; //in use number
                    }
                }
                list.Add(new FeatureUsage(feature, version, issued, used, count));
            }
            return list;
        }
        public List<UsageInfo> readBorrowList()
        {
            List<UsageInfo> list = new List<UsageInfo>();

            // Same latest features snapshot as readFeatureUsage, so both reports describe the same
            // moment.
            String slot = getTimeStampBoundary("", true, false);
            // borrowend <> '' excludes sessions without a borrow, and end may be NULL or empty
            // text for a borrow still open.
            String cmdText = "SELECT DISTINCT feature,version,host,start,end,borrowend FROM applies, usages WHERE (applies.applyid = usages.applyid) AND (timestamp = @slot) AND (borrowend <> '') AND ((end is null) OR (end = ''));";
            SQLiteDataReader reader = ExecuteReader(cmdText, new SQLiteParameter[]{
                new SQLiteParameter("@slot", slot),
                    });
            while (reader.Read())
            {
                String feature = reader["feature"] as String;
                String version = reader["version"] as String;
                String host = reader["host"] as String;
                String start = reader["start"] as String;
                String borrowend = reader["borrowend"] as String;
                // Fields that applies does not hold are passed as empty strings or zeros.
                UsageInfo ui = new UsageInfo("", host, new FeatureInfo(feature, 0, 0), version, "", "", "", start, borrowend);
                list.Add(ui);
            }

            // Lost entries stamped at the same snapshot are appended with an empty start, since
            // the lost table stores none.
            if (tableExists("lost"))
            {
                cmdText = "SELECT * FROM lost WHERE timestamp = @slot";
                reader = ExecuteReader(cmdText, new SQLiteParameter[]{
                    new SQLiteParameter("@slot", slot),
                        });
                while (reader.Read())
                {
                    String feature = reader["feature"] as String;
                    String version = reader["version"] as String;
                    String host = reader["host"] as String;
                    String borrowend = reader["borrowend"] as String;
                    UsageInfo ui = new UsageInfo("", host, new FeatureInfo(feature, 0, 0), version, "", "", "", "", borrowend);
                    list.Add(ui);
                }
            }

            return list;
        }
        public List<Object> readDeniedSummary(DateTime dtFrom, DateTime dtTo)
        {
            List<Object> objs = new List<Object>();
            if (! tableExists("denied") )
            {
                return objs;
            }
            // Checked before fixTimeSlot, whose query would fail on a missing table.
            fixTimeSlot(ref dtFrom, ref dtTo, "denied");

            SQLiteCommand cmd = new SQLiteCommand(_dbConnection);
            cmd.CommandText =
                "SELECT * FROM denied WHERE (timestamp>=@start) AND (timestamp<=@end)";
            cmd.Parameters.AddRange(new SQLiteParameter[]{
                new SQLiteParameter("@start", dtFrom.ToString(_formatTimeStamp)),
                new SQLiteParameter("@end", dtTo.ToString(_formatTimeStamp)),
                    });
            
            SQLiteDataReader reader = ExecuteReader(cmd);
            while (reader.Read())
            {
                // Each row carries timestamp, user and reason as stored.
                objs.Add(new Row<String, String, String>(reader["timestamp"] as String, reader["user"] as String, reader["reason"] as String));
            }
            
            return objs;
        }

        public List<Object> readDeniedCount(DateTime dtFrom, DateTime dtTo, Granularity ga)
        {
            List<Object> objs = new List<Object>();

            if (!tableExists("denied"))
            {
                return objs;
            }
            fixTimeSlot(ref dtFrom, ref dtTo, "denied");

            DateTime o_dtCur = dtFrom;
            DateTime o_dtNext = getNextDate(o_dtCur, ga);

            // Same bucket walk as readMaxAndAverage, both ends of each bucket inclusive.
            while (o_dtCur <= dtTo)
            {
                SQLiteCommand cmd = new SQLiteCommand(_dbConnection);
                cmd.CommandText =
                    "SELECT DISTINCT COUNT(user) as numDenied, COUNT(DISTINCT user) as numDistDenied FROM denied WHERE (timestamp>=@start) AND (timestamp<=@end)";
                cmd.Parameters.AddRange(new SQLiteParameter[]{
                    new SQLiteParameter("@start", o_dtCur.ToString(_formatTimeStamp)),
                    new SQLiteParameter("@end", o_dtNext.ToString(_formatTimeStamp)),
                        });

                SQLiteDataReader reader = ExecuteReader(cmd);
                // An aggregate without GROUP BY returns exactly one row, so an empty bucket still
                // yields 0 and 0; -1 would remain only if no row came back.
                long numDenied = -1;
                long numDistDenied = -1;
                while (reader.Read())
                {
                    numDenied = (long)reader["numDenied"];
                    numDistDenied = (long)reader["numDistDenied"];
                    
                    break;
                }

                if (numDenied >= 0)
                {
                    objs.Add(new Row<DateTime, DateTime, long, long>(o_dtCur, o_dtNext, numDenied, numDistDenied));
                }

                o_dtCur = o_dtNext;
                o_dtNext = getNextDate(o_dtCur, ga);
            }
            
            return objs;
        }

        public string getTimeStampBoundary(UsageInfo ui, bool bLatest = true)
        {
            // Finds the first or last heartbeat of one session, matched on host, feature, version
            // and normalised start; user and borrowend are not compared.
            String cmdText = String.Format("SELECT {0}(timestamp) AS latest FROM usages, applies WHERE usages.applyid=applies.applyid AND host=@host AND feature=@feature AND version=@version AND start=@start;",
                bLatest ? "MAX" : "MIN" );
            SQLiteDataReader reader = ExecuteReader(cmdText, new SQLiteParameter[]{
                new SQLiteParameter("@host", ui.PcName),
                new SQLiteParameter("@feature", ui.FInfo.Feature),
                new SQLiteParameter("@version", ui.Version),
                new SQLiteParameter("@start", formatStartTime(ui.Start)),
                    });
            // MAX or MIN over no rows returns one NULL row, which 'as String' turns into null.
            String latest = null;
            while (reader.Read())
            {
                latest = reader["latest"] as String;
                break;
            }
            return latest;
        }
        public string getTimeStampBoundary(String sql = "", bool bLatest = true, bool bFromUsages = true)
        {
            // With no sql given, reads MAX or MIN timestamp from usages or, when bFromUsages is
            // false, from features; a custom sql must name its result column latest.
            if (String.IsNullOrWhiteSpace(sql))
            {
                sql = String.Format("SELECT {0}(timestamp) AS latest FROM {1}", bLatest ? "MAX" : "MIN", getFromTable(bFromUsages));
            }
            
            SQLiteDataReader reader = ExecuteReader(sql);
            String latest = null;
            while (reader.Read())
            {
                latest = reader["latest"] as String;
                break;
            }
            return latest;
        }

        public bool tableExists(String tblName)
        {
            // Looks only in this connection's main schema, where table names are unique, so the
            // count is 1 when the table exists and 0 otherwise.
            String sql = "SELECT COUNT(*) as IsExist FROM sqlite_master WHERE type='table' AND name=@name;";
            SQLiteDataReader reader = ExecuteReader(sql, new SQLiteParameter[]{
                new SQLiteParameter("@name", tblName),
                    });
            bool bYes = false;
            while (reader.Read())
            {
                bYes = ((long)reader["IsExist"] == 1);
                break;
            }
            return bYes;
        }

        /// <summary>
        /// format duplication check
        /// </summary>
        /// <param name="tblName">table name</param>
        /// <param name="otherDbAlias">db alias to be merged</param>
        /// <param name="cols">the columns used to determin whether a record is dupulicated</param>
        /// <returns></returns>
        private string formatDupCheck(string tblName, string otherDbAlias, string[] cols)
        {
            StringBuilder sb = new StringBuilder();
            
            // Example for applies with columns feature and version and alias otherDb1: WHERE NOT
            // EXISTS (SELECT 1 FROM applies WHERE applies.feature = otherDb1.applies.feature AND
            // applies.version = otherDb1.applies.version), keeping source rows with no local
            // match.
            sb.AppendFormat("WHERE NOT EXISTS (SELECT 1 FROM {0} WHERE ", tblName);
            sb.Append(formatColumnCompare(tblName, otherDbAlias, cols));
            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// format compare between two db
        /// </summary>
        /// <param name="tblName">table name</param>
        /// <param name="otherDbAlias">db alias to be merged</param>
        /// <param name="cols">the columns used to determin whether a record is dupulicated</param>
        /// <returns></returns>
        private string formatColumnCompare(string tblName, string otherDbAlias, string[] cols)
        {
            StringBuilder sb = new StringBuilder();

            bool bFirst = true;
            foreach (string col in cols)
            {
                if (bFirst)
                {
                    bFirst = false;
                }
                else
                {
                    sb.Append(" AND ");
                }
                // Placeholder order puts the alias first on the right side, giving
                // alias.table.column against table.column.
                sb.AppendFormat("{0}.{2} = {1}.{0}.{2}", tblName, otherDbAlias, col);

            }

            return sb.ToString();
        }
        
        /// <summary>
        /// applyid is auto incrementing
        /// </summary>
        /// <returns></returns>
        private long getMaxApplyid()
        {
            // Counts distinct ids rather than reading the largest one; mergeDb shifts source
            // applyids by this base.
            SQLiteCommand cmd = new SQLiteCommand(_dbConnection);
            cmd.CommandText ="SELECT DISTINCT COUNT(DISTINCT applyid) as numAppid FROM applies;";
            SQLiteDataReader reader = ExecuteReader(cmd);

            long maxApplyid = 0;
            while (reader.Read())
            {
                maxApplyid = (long)reader["numAppid"];
                break;
            }

            return maxApplyid;
        }

        /// <summary>
        /// customized merge method 
        /// both applies and usages tables are merged
        /// </summary>
        /// <param name="otherDbAlias">db alias to be merged</param>
        /// <param name="appidBase">applyid base value before merge</param>
        private void insertIntoAppliesAndUsageWithoutDup(string otherDbAlias, long appidBase)
        {
            // Column lists leave out applyid so this database assigns the new ids.
            string strInsApplies = "INSERT INTO applies(feature,version,user,host,start,end,borrowend,ipv4,ipv6) VALUES (@feature,@version,@user,@host,@start,@end,@borrowend,@ipv4,@ipv6);";
            string strInsUsages = "INSERT INTO usages(timestamp,applyid) VALUES (@timestamp,@applyid);";
            
            //select unduplicated records from other db
            SQLiteDataReader reader = ExecuteReader(string.Format("SELECT * FROM {0}.applies {1}",
                    otherDbAlias, formatDupCheck("applies", otherDbAlias, 
                    new string[] { "feature", "version", "user", "host", "start", "ipv4", "ipv6" })));

            Dictionary<long, long> map = new Dictionary<long,long>(); // mapping from source apply id to new apply id
            List<object[]> appliesRows = new List<object[]>(); // to be inserted records in applies table
            StringBuilder sbApplyid = new StringBuilder(); // source applyids to be write to usages table
            List<object[]> usagesRows = new List<object[]>(); // to be inserted records in usages tables
            long count = 0;
            // All rows are read before any insert, so new local rows cannot change the NOT EXISTS
            // result for source rows still being read.
            while (reader.Read())
            {
                count++;
                long appidSrc = (long)reader["applyid"];
                // The merged id is base plus read position, e.g. base 120 and source ids 7 and 9
                // give 121 and 122, which the usages pass below writes in place of the source ids.
                long appidMerged = appidBase + count;
                map.Add(appidSrc, appidMerged);

                appliesRows.Add(new object[] {
                    reader["feature"], reader["version"], reader["user"], reader["host"],
                    reader["start"], getNullable(reader["end"]), reader["borrowend"], reader["ipv4"], reader["ipv6"]
                });
                //map
                if (sbApplyid.Length != 0) sbApplyid.Append(",");
                sbApplyid.Append(appidSrc);
            }
            //insert to applies table
            foreach (object[] row in appliesRows)
            {
                ExecuteNonQuery(strInsApplies, new SQLiteParameter[]{
                    new SQLiteParameter("@feature", row[0]),
                    new SQLiteParameter("@version", row[1]),
                    new SQLiteParameter("@user", row[2]),
                    new SQLiteParameter("@host", row[3]),
                    new SQLiteParameter("@start", row[4]),
                    new SQLiteParameter("@end", row[5]),
                    new SQLiteParameter("@borrowend", row[6]),
                    new SQLiteParameter("@ipv4", row[7]),
                    new SQLiteParameter("@ipv6", row[8]),
                        });
            }

            // select unduplicated records from other db
            reader = ExecuteReader(string.Format("SELECT * FROM {0}.usages WHERE applyid IN ({1});",
                    otherDbAlias, sbApplyid.ToString()));
            // Only usages of the applies rows copied above are read; when none were copied the IN
            // list is empty and SQLite returns no rows.
            while (reader.Read())
            {
                long appidSrc = (long)reader["applyid"];
                // Every source id read here is a key in map, since the IN list holds exactly the
                // mapped ids.
                long appidMerged = map[appidSrc];
                usagesRows.Add(new object[] { reader["timestamp"], appidMerged });
            }
            //insert to usages table
            foreach (object[] row in usagesRows)
            {
                ExecuteNonQuery(strInsUsages, new SQLiteParameter[]{
                    new SQLiteParameter("@timestamp", row[0]),
                    new SQLiteParameter("@applyid", row[1]),
                        });
            }
        }
        
        /// <summary>
        /// merge dbPath into "this" per bIgnoreDup
        /// </summary>
        /// <param name="dbPath">db path to be merged </param>
        /// <param name="bIgnoreDup">ignore duplicated records when meging or not</param>
        public void mergeDb(string dbPath, bool bIgnoreDup)
        {
            bool bHasDeniedInSrc = false;
            bool bHasLostInSrc = false;

            // The source is opened read-only just to probe for denied and lost. This nests inside
            // the lock this instance already holds and is disposed before ATTACH.
            using (DBHelper dbSrc = new DBHelper(dbPath, false))
            {
                // to determine whether denied and lost db tables exist in source db
                bHasDeniedInSrc = dbSrc.tableExists("denied");
                bHasLostInSrc = dbSrc.tableExists("lost");
            }
            // create denied and lost if not present
            createDeniedTableIfNotExists();
            // Local tables have to exist before the INSERT … SELECT statements below write into
            // them.
            createLostTableIfNotExists();
            
            // A fresh alias per merge on the same instance keeps ATTACH from reusing a name
            // already attached through this connection.
            _attachCount++;
            string otherDbAlias = "otherDb" + _attachCount;
            // The base is taken before any insert so source ids are shifted relative to the rows
            // already here.
            long appidBase = getMaxApplyid();

            // attach db to ready merging
            string strAttach = string.Format("ATTACH DATABASE @path as '{0}';", otherDbAlias);
            // The file path is bound as a parameter; the alias cannot be, so it is formatted into
            // the text.
            ExecuteNonQuery(strAttach, new SQLiteParameter[]{
                new SQLiteParameter("@path", dbPath),
                    });

            // optimize performing, help to create index for attached "other" db if needed
            if (bIgnoreDup)
            {
                // The second index is created inside the attached source file and is written there
                // when this instance commits.
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_applies ON applies(feature,version,user,host,start,end,borrowend,ipv4,ipv6);");
                ExecuteNonQuery(string.Format("CREATE INDEX IF NOT EXISTS {0}.idx_applies ON applies(feature,version,user,host,start,end,borrowend,ipv4,ipv6);", otherDbAlias));
            }

            // make sql of "applyid" aware of index increasing
            string strMergeApplies;
            string strMergeFeatures = string.Format("INSERT INTO features SELECT * from {0}.features", otherDbAlias);
            string strMergeUsages;
            // The lost table is created on first use, so an older source may lack it.
            string strMergeLost = string.Format("INSERT INTO lost SELECT * from {0}.lost", otherDbAlias);
            string strMergeDenied = string.Format("INSERT INTO denied SELECT * from {0}.denied", otherDbAlias);
            // mergin considered
            strMergeApplies = string.Format(
                "INSERT INTO applies(feature,version,user,host,start,end,borrowend,ipv4,ipv6) SELECT feature,version,user,host,start,end,borrowend,ipv4,ipv6 from {0}.applies", 
                otherDbAlias
                );
            // Without dedup, every source usage id is shifted by the base, e.g. base 120 turns
            // source applyid 3 into 123.
            strMergeUsages = string.Format("INSERT INTO usages(timestamp,applyid) SELECT timestamp, applyid + {0} from {1}.usages", appidBase, otherDbAlias);
            if (bIgnoreDup)
            {
                // A features row counts as a duplicate only when all five columns match a local
                // row.
                strMergeFeatures = string.Format(
                    "INSERT INTO features SELECT * from {0}.features {1}", 
                    otherDbAlias, formatDupCheck("features", otherDbAlias, new string[] { "timestamp", "feature", "version", "issued", "used" })
                    );
                strMergeLost = string.Format(
                    "INSERT INTO lost SELECT * from {0}.lost {1}", 
                    otherDbAlias, formatDupCheck("lost", otherDbAlias, new string[] { "timestamp", "feature", "version", "host", "borrowend" }));
                strMergeDenied = string.Format(
                    "INSERT INTO denied SELECT * from {0}.denied {1}", 
                    otherDbAlias, 
                    formatDupCheck("denied", otherDbAlias, new string[] { "timestamp", "user", "reason" }));

                // Applies dedup compares seven columns, leaving out end and borrowend, and copies
                // usages only for the applies rows it inserts.
                insertIntoAppliesAndUsageWithoutDup(otherDbAlias, appidBase);
            }
            else
            {
                // Every source applies and usages row is copied; applies rows get new ids from
                // AUTOINCREMENT in source order.
                ExecuteNonQuery(strMergeApplies);
                ExecuteNonQuery(strMergeUsages);
            }

            ExecuteNonQuery(strMergeFeatures);
            // Each optional table is merged only when the source has it, because a SELECT from a
            // missing table fails.
            if (bHasLostInSrc)
            {
                ExecuteNonQuery(strMergeLost);
            }
            if (bHasDeniedInSrc)
            {
                ExecuteNonQuery(strMergeDenied);
            }
        }
        
        /// <summary>
        /// construct connection string
        /// </summary>
        /// <param name="fileName">db path</param>
        /// <returns>original connection string</returns>
        private String buildConnectionString(String fileName)
        {
            // Every connection this class opens uses these settings, including foreign-key
            // enforcement, a delete-mode journal and full sync on commit.
            SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder()
            {
                DataSource = fileName,
                DateTimeFormat = SQLiteDateFormats.ISO8601,
                DefaultIsolationLevel = IsolationLevel.ReadCommitted,
                ForeignKeys = true,
                JournalMode = SQLiteJournalModeEnum.Delete,
                SyncMode = SynchronizationModes.Full,
                Pooling = true,
            };

            return sb.ToString();
        }
        
        private string getBorrowEnd(DateTime exp)
        {
            // DateTime.MaxValue marks a session with no borrow and becomes empty text, which
            // writeEndTime and the borrow queries test for; any other expiry is stored as a full
            // timestamp.
            return (exp == DateTime.MaxValue) ? "" : exp.ToString(_formatTimeStamp);
        }

        /// <summary>
        /// get applyid of a record in applies
        /// </summary>
        /// <param name="ui">usage info</param>
        /// <returns> 0 is invalid applyId
        ///           positive is valid applyId
        /// </returns>
        private long getApplyid(UsageInfo ui, Boolean bNeedIp = false)
        {
            String cmdText =
                "SELECT * FROM applies WHERE  user=@user AND host=@host AND feature=@feature AND version=@version AND start=@start AND borrowend=@borrowend;";
            // With bNeedIp the lookup also requires ipv4 and ipv6 to match, so the same session
            // seen from another address is not found.
            if (bNeedIp)
            {
                cmdText =
                    "SELECT * FROM applies WHERE  user=@user AND host=@host AND ipv4=@ipv4 AND ipv6=@ipv6 AND feature=@feature AND version=@version AND start=@start AND borrowend=@borrowend;";
            }
            SQLiteDataReader reader = ExecuteReader(cmdText, new SQLiteParameter[]{
                new SQLiteParameter("@user", ui.User),
                new SQLiteParameter("@host", ui.PcName),
                new SQLiteParameter("@ipv4", ui.IPv4),
                new SQLiteParameter("@ipv6", ui.IPv6),
                new SQLiteParameter("@feature", ui.FInfo.Feature),
                new SQLiteParameter("@version", ui.Version),
                new SQLiteParameter("@start", formatStartTime(ui.Start)),
                new SQLiteParameter("@borrowend", getBorrowEnd(ui.Expiry)),
                    });
            // Returns the first match; 0 cannot clash with a real id because AUTOINCREMENT starts
            // at 1.
            while (reader.Read())
            {
                return (long)reader["applyid"];
            }
            return 0;
        }

        /// <summary>
        /// format start time
        /// </summary>
        /// <param name="start">time in log text</param>
        /// <returns>standard formated time string in db</returns>
        private String formatStartTime(String start)
        {
            // Parses with Convert.ToDateTime under the current culture and rewrites in
            // TimeStampFormat, so two spellings of the same moment compare equal; unparsable text
            // throws FormatException.
            return Convert.ToDateTime(start).ToString(_formatTimeStamp);

        }

        /// <summary>
        /// get count of rows of a table
        /// </summary>
        /// <param name="tbl">table name</param>
        /// <returns></returns>
        private long getTableRowCount(String tbl)
        {
            // COUNT(*) always returns one row, so a single Read before indexing is enough.
            String cmdText = String.Format("SELECT COUNT(*) AS ROWCOUNT FROM {0}", tbl);
            SQLiteDataReader reader = ExecuteReader(cmdText);
            reader.Read();
            return (long)reader["ROWCOUNT"];
        }

        /// <summary>
        /// get next date time in given granularity
        /// </summary>
        /// <param name="dtCur">the date to start</param>
        /// <param name="ga">granularity</param>
        /// <returns> the next </returns>
        private DateTime getNextDate(DateTime dtCur, Granularity ga)
        {
            DateTime dtNext;
            switch (ga)
            {
                case Granularity.ByYear:
                    dtNext = dtCur.AddYears(1);
                    break;


                case Granularity.ByMonth:
                    dtNext = dtCur.AddMonths(1);
                    break;

                case Granularity.ByDay:
                    dtNext = dtCur.AddDays(1);
                    break;

                case Granularity.ByHour:
                    dtNext = dtCur.AddHours(1);
                    break;
                // An unknown granularity steps one day, the same as ByDay.
                default:  // by day
                    dtNext = dtCur.AddDays(1);
                    break;
            }
            
            return dtNext;
        }

        /// <summary>
        /// Truncates time slot according to real time boundery of table
        /// </summary>
        /// <param name="dtFrom">point to start date input and output</param>
        /// <param name="dtTo">point to end date input and output</param>
        /// <param name="tablename">"features" or "applies" or "denied" or "lost"</param>
        private void fixTimeSlot(ref DateTime dtFrom, ref DateTime dtTo, string tablename)
        {
            // Example: asking for 06:00 to 20:00 when the table's timestamps in that span run from
            // 08:00 to 18:00 narrows the range to 08:00 to 18:00; a range already inside the data
            // is left as it is.
            string cmdText = string.Format("SELECT DISTINCT MIN(timestamp) AS MinTime, MAX(timestamp) AS MaxTime FROM {2} WHERE ((timestamp >= '{0}') AND (timestamp <= '{1}')) ORDER BY timestamp",
                    dtFrom.ToString(_formatTimeStamp), dtTo.ToString(_formatTimeStamp), tablename);
            SQLiteDataReader reader = ExecuteReader(cmdText);
            while (reader.Read())
            {
                // With nothing in range, MIN and MAX are NULL and Convert.ToDateTime(null) gives
                // DateTime.MinValue, so dtFrom stays and dtTo drops to MinValue, leaving callers
                // an empty range.
                DateTime tsMin = Convert.ToDateTime(reader["MinTime"] as string);
                if (dtFrom < tsMin)
                {
                    dtFrom = tsMin;
                }
                DateTime tsMax = Convert.ToDateTime(reader["MaxTime"] as string);
                if (dtTo > tsMax)
                {
                    dtTo = tsMax;
                }
                break;
            }
        }

        //make "CREATE TABLE IF NOT EXISTS"  statement of sqlite
        private string formatCreateTableIfNotExists(String tblname, params string[] coldefs)
        {
            // Example: tblname t with a INT and b INT gives CREATE TABLE IF NOT EXISTS t (a INT, b
            // INT);.
            StringBuilder sb = new StringBuilder();
            
            foreach (String col in coldefs)
            {
                if (sb.Length > 0)
                {
                    sb.AppendFormat(", {0}", col);
                }
                else
                {
                    sb.Append(col);
                }
            }
            return String.Format("CREATE TABLE IF NOT EXISTS {0} ({1});", tblname, sb.ToString());
        }

        // build sql "IN" element from a string list
        private string formatIN(List<String> items)
        {
            // Example: items x and y give ('x', 'y').
            StringBuilder sb = new StringBuilder();

            foreach (String st in items)
            {
                if (sb.Length > 0)
                {
                    sb.AppendFormat(", '{0}'", st);
                }
                else
                {
                    sb.AppendFormat("('{0}'", st);
                }
            }
            
            sb.Append(")");

            return sb.ToString();
        }

        private string getNullable(object o)
        {
            // SQL NULL becomes empty text; any other value must already be a string for the cast.
            return (o is System.DBNull) ? "" : (String)o;
        }

        // return "usages" or "features" table name
        private string getFromTable(bool bFromUsages)
        {
            return bFromUsages ? "usages" : "features";
        }

        private void createLostTableIfNotExists()
        {
            // Same columns as the lost table made by the constructor, so a file created either way
            // accepts the same inserts and merges.
            String strCreate = formatCreateTableIfNotExists("lost",
                    "timestamp CHAR(15) NOT NULL", "feature CHAR(20) NOT NULL", "version CHAR(10) NOT NULL",
                    "host NCHAR(64) NOT NULL", "borrowend CHAR(15) NOT NULL"
                );
            ExecuteNonQuery(strCreate);
        }

        private void createDeniedTableIfNotExists()
        {
            string strCreate = formatCreateTableIfNotExists("denied",
                "timestamp CHAR(15) NOT NULL", "user CHAR(20) NOT NULL", "reason CHAR(256) NOT NULL");
            ExecuteNonQuery(strCreate);
        }
    }
}
