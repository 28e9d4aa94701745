/*
 * Holds mail-sending settings; a new instance has port 25, SSL on and an empty password, with
 * other strings null.
 */
namespace EvnoTec.NLAT.Utils
{
    public class MailCfg
    {
        public string Server { get; set; }
        public uint Port { get; set; } = 25;
        public string FromAddress { get; set; }
        public string ToAddress { get; set; }
        public string Password { get; set; }
        public bool UseSSL { get; set; } = true;

        public MailCfg()
        {
            Password = "";
        }
    }
}
