/*
 * Loads SMTP settings from the first row of the MailServers table when a MailServer is
 * constructed, copying each column into a string property. If the table has no row, every string
 * property stays null and EnableSsl stays true.
 */
using System;
using Dapper;
using EvnoRio.DataAccess;

namespace EvnoRio
{
    public class MailServer
    {
        public string Account { get; set; }
        public string Password { get; set; }
        public string SenderMail { get; set; }
        public string SenderName { get; set; }
        public string SMTPHost { get; set; }
        public string Port { get; set; }
        public bool EnableSsl { get; set; } = true;

        public MailServer()
        {
            using (var conn = DatabaseFactory.CreateDatabaseProvider(Utility.DatabaseType, Utility.ConnectionString).GetConnection())
            {
                conn.Open();
                string SQL = @"SELECT * FROM MailServers";

                dynamic MS = conn.QueryFirstOrDefault(SQL);
                // Each column goes through ToString with an empty-string fallback, so a NULL
                // column becomes "" and a numeric Port of 25 is stored as "25".
                if (MS != null)
                {
                    Account = MS.Account?.ToString() ?? "";
                    Password = MS.Password?.ToString() ?? "";
                    SenderName = MS.SenderName?.ToString() ?? "";
                    SenderMail = MS.SenderMail?.ToString() ?? "";
                    SMTPHost = MS.SMTPHost?.ToString() ?? "";
                    Port = MS.Port?.ToString() ?? "";
                    string ssl = MS.EnableSsl?.ToString();
                    // SSL is turned off only for a non-null value other than "1" or "true" in any
                    // letter case: a bit column read as False or a "0" gives false, while NULL
                    // keeps the default true.
                    if (ssl != null && ssl != "1" && !string.Equals(ssl, "True", StringComparison.OrdinalIgnoreCase))
                        EnableSsl = false;
                }
            }
        }

        public class MailObject
        {
        }

    }
}
