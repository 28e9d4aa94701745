/*
 * Sends plain-text UTF-8 mail over SMTP, protects the mail password with Windows DPAPI, and sends
 * an exception notice at most about once an hour. sendNotifyForException checks a MailCfg, applies
 * the throttle kept in the static LastNotifyDate, and hands the message to SendMail, which reports
 * failure as a returned string instead of throwing. encryptPass and decryptPass are inverses that
 * turn a password into Base64 text for storage and back.
 */
using System;
using System.Text;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Reflection;
using System.Net;

namespace EvnoTec.NLAT.Utils
{
    public class MailHelper
    {
        /// <summary>
        /// Set when the type is initialised, so no notice goes out during the first hour after the
        /// class is first used unless the calendar date changes.
        /// </summary>
        public static DateTime LastNotifyDate { get; set; } = DateTime.Now;

        public static string SendMail(string to,
            string from,
            string password,
            string subject,
            string content,
            string server,
            UInt32 port,
            bool useSSL)
        {
            // Stays null on success; any exception from building or sending the message becomes
            // the returned text, its message followed by its stack trace.
            string errMsg = null;
            try
            {
                //MailMessage类位于System.Net.Mail类中
                MailMessage myMail = new MailMessage();
                //收件人
                myMail.To.Add(to);
                //发件人
                myMail.From = new MailAddress(from, "NLAT Notifier", Encoding.UTF8);
                //邮件标题
                myMail.Subject = subject;

                //邮件标题编码
                myMail.SubjectEncoding = Encoding.UTF8;
                //邮件内容
                myMail.Body = content;

                //邮件内容编码
                myMail.BodyEncoding = Encoding.UTF8;

                //是否HTML邮件
                myMail.IsBodyHtml = false;
                //邮件优先级
                myMail.Priority = MailPriority.Normal;

                SmtpClient client = new SmtpClient();
                client.UseDefaultCredentials = false;
                // The sender address doubles as the SMTP user name.
                client.Credentials = new NetworkCredential(from, password);
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                client.EnableSsl = useSSL;
                client.Host = server;
                client.Port = Convert.ToInt32(port);
                // Ten seconds, expressed in milliseconds.
                client.Timeout = 10 * 1000;
                //发送邮件
                client.Send(myMail);

                myMail.Dispose();
                client.Dispose();
            }
            catch (Exception ex)
            {
                errMsg = ex.Message + "\n" + ex.StackTrace;
            }

            return errMsg;
        }

        public static string encryptPass(string pass)
        {
            // The assembly's full name, version included, is mixed in as entropy with machine
            // scope, so the text can be decrypted only on the same machine and by an assembly with
            // the same full name.
            byte[] entropy = ASCIIEncoding.ASCII.GetBytes(MethodInfo.GetCurrentMethod().DeclaringType.Assembly.FullName);
            byte[] data = ASCIIEncoding.ASCII.GetBytes(pass);
            string code = Convert.ToBase64String(
                ProtectedData.Protect(data, entropy, DataProtectionScope.LocalMachine));
            return code;
        }

        public static string decryptPass(string code)
        {
            byte[] data = Convert.FromBase64String(code);
            byte[] entropy = ASCIIEncoding.ASCII.GetBytes(
                MethodInfo.GetCurrentMethod().DeclaringType.Assembly.FullName);
            string pass = ASCIIEncoding.ASCII.GetString(
                ProtectedData.Unprotect(data, entropy, DataProtectionScope.LocalMachine));
            return pass;
        }

        public static bool sendNotifyForException(MailCfg cfg, string reason, out string errMsg)
        {
            errMsg = null;

            if (cfg == null ||
                string.IsNullOrWhiteSpace(cfg.FromAddress) ||
                string.IsNullOrWhiteSpace(cfg.Password) ||
                string.IsNullOrWhiteSpace(cfg.Server))
            {
                return false;
            }

            // On the same date the elapsed time is under 24 hours, so Hours equals the whole hours
            // elapsed: a notice at 09:00 allows the next at 10:00 or later, and a new date always
            // allows one.
            if (DateTime.Today.Date != LastNotifyDate.Date || (DateTime.Now - LastNotifyDate).Hours >= 1)
            {
                if (String.IsNullOrWhiteSpace(reason))
                {
                    reason = "No detail message";
                }

                string subject = "NLAT异常通知";

                string content = "亲爱的用户：\n\n" +
                    "现检测到NLAT工具出现数据收集异常的情况，" +
                    "提示信息为：\n" +
                    reason + "\n" +
                    "请马上联系相关负责的管理员进行排查。\n" +
                    "\n" +
                    "NLAT通知";

                // The throttle is reset and true is returned whether or not the send succeeded; a
                // failure shows only in errMsg.
                errMsg = SendMail(cfg.ToAddress, cfg.FromAddress, cfg.Password, subject, content, cfg.Server, cfg.Port, cfg.UseSSL);

                LastNotifyDate = DateTime.Now;
                return true;
            }

            return false;
        }
    }
}
