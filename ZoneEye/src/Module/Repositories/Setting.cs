/*
 * Holds one settings row keyed by an integer Id as plain settable properties: a host, a receive
 * mail address, a period, several file-system paths, a network adapter name and code strings.
 */
namespace ZoneEye.Module.Repositories
{
    public class Setting
    {
        public int Id { get; set; }
        public string Host { get; set; }
        public string ReceiveMail { get; set; }
        /// <summary>
        /// A bare int whose unit this class does not fix.
        /// </summary>
        public int PeriodTime { get; set; }
        public string BackupPath { get; set; }
        public string IsolationPath { get; set; }
        public string NetAdapter { get; set; }
        public string EventsCode { get; set; }
        public string ActCode { get; set; }
        public string ProductSN { get; set; }
        public string ProtectPath { get; set; }
    }
}
