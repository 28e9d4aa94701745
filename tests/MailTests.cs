/*
 * Tests the mail side against a netDumbster SMTP server listening on a random loopback port. xUnit
 * builds the class anew for each test, so each test gets its own server, stopped in Dispose.
 * ReadMailConfig builds a settings database from the shipped mail_config.sql, adds a decoy row, a
 * 'default' row and recipients, and reads it back through DbExtHelper.getMailConfig. Other tests
 * cover DbExtHelper's failed open and its lock, SendMail's return value on success and failure,
 * the hourly limit of sendNotifyForException, and the password round trip.
 * MailHelper.LastNotifyDate is static, so the notify test sets it first.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using EvnoTec.NLAT.Utils;
using netDumbster.smtp;
using Xunit;

namespace EvnoTec.NLAT.Tests
{
    public class MailTests : IDisposable
    {
        readonly SimpleSmtpServer _server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();

        public void Dispose()
        {
            _server.Stop();
        }

        MailCfg Cfg()
        {
            // Settings aimed at the local test server, with SSL off.
            return new MailCfg { Server = "127.0.0.1", Port = (uint)_server.Configuration.Port, UseSSL = false,
                FromAddress = "nlat@example.test", ToAddress = "admin@example.test", Password = "secret" };
        }

        /// <summary>
        /// A settings database made from the shipped schema, with one 'default' row and the recipients.
        /// </summary>
        static MailCfg ReadMailConfig(string port, string secure, params string[] recipients)
        {
            string path = Path.GetTempFileName();
            using (var conn = new SQLiteConnection("Data Source=" + path))
            {
                conn.Open();
                new SQLiteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mail_config.sql")), conn).ExecuteNonQuery();
                // The 'other' row is inserted first, so getting the 'default' row's values shows
                // the row is picked by name, not by position.
                var cmd = new SQLiteCommand("INSERT INTO tb_mail_config VALUES('other', 'x', '1', 'false', 'x', 'x'), ('default', 'smtp.example.test', @port, @secure, 'nlat@example.test', 'pw');", conn);
                cmd.Parameters.AddWithValue("@port", port);
                cmd.Parameters.AddWithValue("@secure", secure);
                cmd.ExecuteNonQuery();
                // Each recipient becomes its own tb_mail_data row, in the order given.
                foreach (string r in recipients)
                {
                    cmd = new SQLiteCommand("INSERT INTO tb_mail_data VALUES(@r);", conn);
                    cmd.Parameters.AddWithValue("@r", r);
                    cmd.ExecuteNonQuery();
                }
            }
            // DbExtHelper opens the file only after the SQLite connection above is disposed.
            using (var db = new DbExtHelper(path))
            {
                return db.getMailConfig();
            }
        }

        [Fact]
        public void GetMailConfigReadsTheDefaultRowAndTheFirstRecipient()
        {
            // The blank first recipient is passed over and the admin address is taken. Port "587"
            // parses to 587u and "true" turns SSL on.
            MailCfg cfg = ReadMailConfig("587", "true", " ", "admin@example.test", "other@example.test");

            Assert.Equal(new object[] { "smtp.example.test", 587u, true, "nlat@example.test", "pw", "admin@example.test" },
                new object[] { cfg.Server, cfg.Port, cfg.UseSSL, cfg.FromAddress, cfg.Password, cfg.ToAddress });
        }

        [Fact]
        public void GetMailConfigFallsBackToPort25AndTheSender()
        {
            // An empty port falls back to 25, "TRUE" in capitals leaves SSL off, and with only an
            // empty recipient the mail goes to the sender's own address.
            MailCfg cfg = ReadMailConfig("", "TRUE", "");

            Assert.Equal(new object[] { 25u, false, "nlat@example.test" }, new object[] { cfg.Port, cfg.UseSSL, cfg.ToAddress });
        }

        [Fact]
        public void DbExtHelperKeepsItsWritesAndAFailedOpenFreesItsLock()
        {
            // Opening a file in a folder that does not exist throws. The Wait with a time limit
            // below fails the test if this failed open left the lock held.
            Assert.ThrowsAny<SQLiteException>(() => new DbExtHelper(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "none.db")));

            string path = Path.GetTempFileName();
            // On another thread, as the lock is re-entrant on this one.
            Task<MailCfg> read = Task.Run(() =>
            {
                using (var db = new DbExtHelper(path))
                {
                    // Writes the schema and a 'default' row with only a host. The second helper
                    // reads it back, so the first helper's writes survive its disposal.
                    db.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mail_config.sql")));
                    db.ExecuteNonQuery("INSERT INTO tb_mail_config(configName, host) VALUES('default', 'smtp.example.test');");
                }
                using (var db = new DbExtHelper(path))
                {
                    return db.getMailConfig();
                }
            });
            Assert.True(read.Wait(10000));
            Assert.Equal("smtp.example.test", read.Result.Server);
        }

        [Fact]
        public void SendMailDeliversToTheServer()
        {
            MailCfg cfg = Cfg();

            // SendMail returns null once the mail is accepted.
            Assert.Null(MailHelper.SendMail(cfg.ToAddress, cfg.FromAddress, cfg.Password, "usage alert", "body text", cfg.Server, cfg.Port, false));

            Assert.Equal(1, _server.ReceivedEmailCount);
            SmtpMessage mail = _server.ReceivedEmail[0];
            Assert.Equal("usage alert", mail.Subject);
            Assert.Equal("admin@example.test", mail.ToAddresses[0].Address);
            Assert.Contains("body text", mail.MessageParts[0].BodyData);
        }

        [Fact]
        public void SendMailReturnsTheErrorWhenNothingListens()
        {
            // Port 0 gets a free port from the system. The listener is stopped at once, so nothing
            // listens there when SendMail connects.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Assert.NotNull(MailHelper.SendMail("admin@example.test", "nlat@example.test", "secret", "s", "b", "127.0.0.1", (uint)port, false));
        }

        [Fact]
        public void SendNotifyForExceptionSendsAtMostOneAlertAnHour()
        {
            string errMsg;
            MailCfg noServer = Cfg();
            noServer.Server = "";
            // Backdates the last notification two hours so the hourly limit does not block the
            // first attempt.
            MailHelper.LastNotifyDate = DateTime.Now.AddHours(-2);
            // An empty server name fails, and does not count as a notification, since the next
            // call still sends.
            Assert.False(MailHelper.sendNotifyForException(noServer, "reason", out errMsg));

            Assert.True(MailHelper.sendNotifyForException(Cfg(), "license server down", out errMsg));
            Assert.Null(errMsg);
            Assert.Equal(1, _server.ReceivedEmailCount);
            Assert.Contains("license server down", _server.ReceivedEmail[0].MessageParts[0].BodyData);

            // Within the hour of the sent alert, a second call returns false and no further mail
            // reaches the server.
            Assert.False(MailHelper.sendNotifyForException(Cfg(), "again", out errMsg));
            Assert.Equal(1, _server.ReceivedEmailCount);
        }

        [Fact]
        public void EncryptedPasswordsDecryptBack()
        {
            // The encrypted form differs from the input and decrypts back to it.
            string code = MailHelper.encryptPass("secret");

            Assert.NotEqual("secret", code);
            Assert.Equal("secret", MailHelper.decryptPass(code));
        }
    }
}
