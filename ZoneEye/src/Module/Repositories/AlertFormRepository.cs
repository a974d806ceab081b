/*
 * Reads and saves the single-row alert settings record through Dapper, and picks the SQL dialect
 * from the database type held in _databaseType. Saving first loads the current row with
 * GetSetting. It then writes the caller's parameters together with a fresh SettingsUpdatedAt
 * value. Finally it writes one audit entry per setting, comparing each old value with the value
 * the caller passed in. The audit step runs only when the earlier read succeeded.
 */
using Dapper;
using System;
using System.Data;
using System.Windows.Forms;
using EvnoRio;
using EvnoRio.Enum;

namespace ZoneEye.Module.Repositories
{
    public class AlertFormRepository
    {
        private readonly EvnoRio.DataAccess.IDatabaseProvider _dbProvider;
        /// <summary>
        /// Compared with "MSSQL" to choose the TOP form; any other value gets the LIMIT form.
        /// </summary>
        private readonly string _databaseType;

        public AlertFormRepository(EvnoRio.DataAccess.IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        /// <summary>
        /// Row shape that Dapper fills by matching property names to Setting columns;
        /// AlertCooldownMinutes is nullable, so a NULL column reads as null.
        /// </summary>
        public class Setting
        {
            public string ReceiveMail { get; set; }
            public int periodTime { get; set; }
            public int DiskCheckPeriodTime { get; set; }
            public int WinCheckPeriodTime { get; set; }
            public int EventsCheckPeriodTime { get; set; }
            public int IISLogCheckPeriodTime { get; set; }
            public string Host { get; set; }
            public int? AlertCooldownMinutes { get; set; }
        }

        public Setting GetSetting()
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                string sql = _databaseType == "MSSQL"
                    ? "SELECT TOP 1 * FROM Setting"
                    : "SELECT * FROM Setting LIMIT 1";
                // Dapper opens and closes the still-closed connection itself; an empty table gives
                // null.
                return conn.QueryFirstOrDefault<Setting>(sql, null);
            }
        }

        public void AlterSettingSave(DynamicParameters param)
        {
            Setting old = null;
            // A failed read is swallowed so the save still happens; old then stays null and the
            // audit block below is skipped.
            try { old = GetSetting(); } catch { }

            using (IDbConnection db = _dbProvider.GetConnection())
            {
                db.Open();
                //--update setting
                param.Add("SettingsUpdatedAt", DateTime.Now);
                string sql = _databaseType == "MSSQL"
                    ? "UPDATE Setting SET ReceiveMail=@ReceiveMail,periodTime=@PeriodTime,DiskCheckPeriodTime=@DiskCheckPeriodTime,WinCheckPeriodTime=@WinCheckPeriodTime,EventsCheckPeriodTime=@EventsCheckPeriodTime,IISLogCheckPeriodTime=@IISLogCheckPeriodTime,Host=@Host,AlertCooldownMinutes=@AlertCooldownMinutes,SettingsUpdatedAt=@SettingsUpdatedAt"
                    : "UPDATE Setting SET ReceiveMail=@ReceiveMail,periodTime=@PeriodTime,DiskCheckPeriodTime=@DiskCheckPeriodTime,WinCheckPeriodTime=@WinCheckPeriodTime,EventsCheckPeriodTime=@EventsCheckPeriodTime,IISLogCheckPeriodTime=@IISLogCheckPeriodTime,Host=@Host,AlertCooldownMinutes=@AlertCooldownMinutes,SettingsUpdatedAt=@SettingsUpdatedAt";
                // param is the caller's own object, so after this call it also carries
                // SettingsUpdatedAt; it must supply every other @name used in the statement.
                db.Execute(sql, param);

                // 設定變更稽核：逐欄比對寫入 ActionLog
                if (old != null)
                {
                    // Reads back what the caller sent; a missing parameter makes Get throw, which
                    // becomes null so the remaining audit entries are still written.
                    string V(string name) { try { return param.Get<object>(name)?.ToString(); } catch { return null; } }
                    EvnoRio.ActionLogger.WriteConfigChange("ReceiveMail", old.ReceiveMail, V("ReceiveMail"));
                    EvnoRio.ActionLogger.WriteConfigChange("PeriodTime", old.periodTime.ToString(), V("PeriodTime"));
                    EvnoRio.ActionLogger.WriteConfigChange("DiskCheckPeriodTime", old.DiskCheckPeriodTime.ToString(), V("DiskCheckPeriodTime"));
                    EvnoRio.ActionLogger.WriteConfigChange("WinCheckPeriodTime", old.WinCheckPeriodTime.ToString(), V("WinCheckPeriodTime"));
                    EvnoRio.ActionLogger.WriteConfigChange("EventsCheckPeriodTime", old.EventsCheckPeriodTime.ToString(), V("EventsCheckPeriodTime"));
                    EvnoRio.ActionLogger.WriteConfigChange("IISLogCheckPeriodTime", old.IISLogCheckPeriodTime.ToString(), V("IISLogCheckPeriodTime"));
                    EvnoRio.ActionLogger.WriteConfigChange("Host", old.Host, V("Host"));
                    // A NULL stored cooldown is logged as 240, so saving 240 over NULL shows the
                    // same old and new text.
                    EvnoRio.ActionLogger.WriteConfigChange("AlertCooldownMinutes", (old.AlertCooldownMinutes ?? 240).ToString(), V("AlertCooldownMinutes"));
                }
            }
        }
    }
}
