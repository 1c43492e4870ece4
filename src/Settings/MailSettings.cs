/*
 * A plain holder for mail server address, port, login, SSL flag, admin address and sender address,
 * with no logic.
 */
namespace dramerio.Obiwan.Settings
{
    public class MailSettings
    {
        public string MailServer { get; set; }
        public int MailPort { get; set; }
        public string MailUser { get; set; }
        public string MailPassword { get; set; }
        public bool MailUseSsl { get; set; }
        public string MailAdminAddress { get; set; }
        public string MailSenderAddress { get; set; }
    }
}
