/*
 * Wraps one SQLite file in a connection plus a single transaction that stays open for the object's
 * lifetime, so every statement run through the Execute methods joins that transaction. A
 * process-wide lock is taken in the constructor and released in Dispose, so only one instance can
 * be alive at a time; a second constructor call on another thread blocks until the first instance
 * is disposed. getMailConfig builds a MailCfg from two mail tables through that same transaction.
 */
using System;

using System.Data.SQLite;
using System.Data;

namespace EvnoTec.NLAT.Utils
{
    public class DbExtHelper : IDisposable
    {
        /// <summary>
        /// Shared by every instance and held from construction until Dispose. Monitor locks belong
        /// to a thread, so Dispose must run on the thread that created the object.
        /// </summary>
        static object dbLock = new object();

        string _dbPath = null;
        SQLiteConnection _dbConnection = null;
        SQLiteTransaction _tran = null;
        UInt32 _attachCount = 0;

        public DbExtHelper(string dbPath)
        {
            _dbPath = dbPath;

            _dbConnection = new SQLiteConnection(buildConnectionString(_dbPath), true);
            // The lock is taken before Open; if Open or BeginTransaction throws, it is released
            // again, as no Dispose follows.
            System.Threading.Monitor.Enter(dbLock);
            try
            {
                _dbConnection.Open();

                _tran = _dbConnection.BeginTransaction();
            }
            catch
            {
                System.Threading.Monitor.Exit(dbLock);
                throw;
            }
        }

        public void Dispose()
        {
            try
            {
                // Every change made through this helper is committed here.
                _tran.Commit();
                _dbConnection.Close();
            }
            finally
            {
                System.Threading.Monitor.Exit(dbLock);
            }
        }

        public SQLiteDataReader ExecuteReader(string sql)
        {
            SQLiteCommand cmd = new SQLiteCommand(sql, _dbConnection, this._tran);
            return cmd.ExecuteReader();
        }

        public SQLiteDataReader ExecuteReader(SQLiteCommand cmd)
        {
            // A command built elsewhere is bound to this helper's transaction before it runs; its
            // connection is left as the caller set it.
            cmd.Transaction = _tran;
            return cmd.ExecuteReader();
        }

        public int ExecuteNonQuery(string sql)
        {
            SQLiteCommand cmd = new SQLiteCommand(sql, _dbConnection, this._tran);
            return cmd.ExecuteNonQuery();
        }

        #region Helpers

        /// <summary>
        /// Foreign key checks are switched on for each connection, and dates are stored as ISO 8601
        /// text.
        /// </summary>
        private string buildConnectionString(string fileName)
        {
            SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder()
            {
                DataSource = fileName,
                DateTimeFormat = SQLiteDateFormats.ISO8601,
                DefaultIsolationLevel = IsolationLevel.ReadCommitted,
                ForeignKeys = true,
                JournalMode = SQLiteJournalModeEnum.Default,
                SyncMode = SynchronizationModes.Normal,
                Pooling = true
            };

            return sb.ToString();
        }

        #endregion Helpers

        #region Data

        public MailCfg getMailConfig()
        {
            MailCfg cfg = new MailCfg();

            // read mail config
            SQLiteCommand cmd1 = new SQLiteCommand(_dbConnection);
            // Each column is cast straight to string, so a NULL or non-text value in any read
            // column throws InvalidCastException.
            cmd1.CommandText = "SELECT * FROM tb_mail_config WHERE configName='default';";
            SQLiteDataReader r1 = ExecuteReader(cmd1);
            // Only the first matching row is used, because the loop breaks after one pass; with no
            // matching row this method sets none of the fields.
            while (r1.Read())
            {
                cfg.Server = (string)r1["host"];

                // Falls back to 25 when the port text is empty or fails to parse; TryParse writes 0
                // to the out value on failure, so the fallback is set after it.
                UInt32 port;
                if (!UInt32.TryParse((string)r1["port"], out port)) port = 25;

                cfg.Port = port;
                cfg.UseSSL = (string)r1["secure"] == "true";
                cfg.FromAddress = (string)r1["authUser"];
                // The sender doubles as the recipient until tb_mail_data supplies one.
                cfg.ToAddress = cfg.FromAddress;
                cfg.Password = (string)r1["authPass"];
                break;
            }
            r1.Close();

            // read tb_mail_data
            SQLiteCommand cmd2 = new SQLiteCommand(_dbConnection);
            cmd2.CommandText = "SELECT * FROM tb_mail_data;";
            SQLiteDataReader r2 = ExecuteReader(cmd2);
            // Rows are scanned in the order returned; the first non-blank recipient replaces
            // ToAddress and ends the scan, while an empty table leaves ToAddress equal to
            // FromAddress.
            while (r2.Read())
            {
                string recipient = (string)r2["recipient"];
                if (!String.IsNullOrWhiteSpace(recipient))
                {
                    cfg.ToAddress = recipient;
                    break;
                }
            }
            r2.Close();

            return cfg;
        }

        #endregion Data
    }
}
