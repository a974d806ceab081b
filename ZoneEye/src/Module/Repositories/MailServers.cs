/*
 * Carries SMTP mail settings as plain settable properties with no validation: an account and
 * password, the sender's address and display name, the host, the port and an SSL flag.
 */
namespace ZoneEye.Module.Repositories
{
    public class MailServers
    {
        public string Account { get; set; }
        public string Password { get; set; }
        public string SenderMail { get; set; }
        public string SenderName { get; set; }
        public string SMTPHost { get; set; }
        /// <summary>
        /// The port is kept as a string, not an int, so any numeric check falls to the code that
        /// reads it.
        /// </summary>
        public string Port { get; set; }
        public bool EnableSsl { get; set; }
    }
}
