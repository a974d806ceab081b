/*
 * Reads and writes the settings that live in the Setting, LogFolderTable, DiskTable and
 * MailServers tables, choosing SQL Server or LIMIT-style syntax from a database type string. Each
 * method opens its own connection from the provider and disposes it before returning, so no
 * connection is shared between calls. Several writers read the old value first and then send an
 * audit entry through ActionLogger after the update, often only when rows were affected. The
 * password methods reset, change or check the YDPwd hash against the factory value in
 * DefaultYDPwd, which may hold either a SHA-256 hex string or an AES ciphertext.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using Dapper;
using EvnoRio.Repositories;

namespace ZoneEye.Module.Repositories
{
    /// <summary>
    /// Treats Setting as a single-row table: the reads take the first row, and most updates have no
    /// WHERE clause and so apply to every row.
    /// </summary>
    public class SettingRepository
    {
        /// <summary>
        /// Key and IV passed to AES_Decrypt whenever DefaultYDPwd is not a 64-character hex hash.
        /// </summary>
        private const string DefaultPwdAesKey = "YOUR_AES_KEY";
        private const string DefaultPwdAesIv = "YOUR_AES_IV";

        /// <summary>
        /// Supplies a fresh connection for each method; nothing here caches one.
        /// </summary>
        private readonly EvnoRio.DataAccess.IDatabaseProvider _dbProvider;
        /// <summary>
        /// Only the exact value "MSSQL" selects TOP 1 and LTRIM(RTRIM()); any other value,
        /// including null, gets LIMIT 1 and TRIM.
        /// </summary>
        private readonly string _databaseType;
        /// <summary>
        /// Audit note that ChangePwd attaches to its log entry; the wrapper methods set it before
        /// the call and clear it in finally, so it only appears on entries written during that
        /// call.
        /// </summary>
        private string _pwdChangeNote;

        public SettingRepository(
            EvnoRio.DataAccess.IDatabaseProvider dbProvider,
            string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        /// <summary>
        /// Returns null when the table is empty. Connections that are not opened explicitly are
        /// opened and closed by Dapper around the query.
        /// </summary>
        public Setting GetSetting()
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                string sql = _databaseType == "MSSQL"
                    ? "SELECT TOP 1 * FROM Setting"
                    : "SELECT * FROM Setting LIMIT 1";

                return conn.QueryFirstOrDefault<Setting>(sql);
            }
        }

        #region CRUD Operations

        /// <summary>
        /// Every property named in the SQL must exist on the Setting object, or Dapper fails when
        /// binding the parameters.
        /// </summary>
        public void UpdateSetting(Setting setting)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                string sql = _databaseType == "MSSQL"
                    ? "UPDATE Setting SET Host = @Host, ReceiveMail = @ReceiveMail, PeriodTime = @PeriodTime, BackupPath = @BackupPath, IsolationPath = @IsolationPath, NetAdapter = @NetAdapter, EventsCode = @EventsCode"
                    : "UPDATE Setting SET Host = @Host, ReceiveMail = @ReceiveMail, PeriodTime = @PeriodTime, BackupPath = @BackupPath, IsolationPath = @IsolationPath, NetAdapter = @NetAdapter, EventsCode = @EventsCode";

                conn.Execute(sql, setting);
            }
        }

        public void InsertSetting(Setting setting)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                string sql = _databaseType == "MSSQL"
                    ? "INSERT INTO Setting (Host, ReceiveMail, PeriodTime, BackupPath, IsolationPath, NetAdapter, EventsCode) " +
                      "VALUES (@Host, @ReceiveMail, @PeriodTime, @BackupPath, @IsolationPath, @NetAdapter, @EventsCode)"
                    : "INSERT INTO Setting (Host, ReceiveMail, PeriodTime, BackupPath, IsolationPath, NetAdapter, EventsCode) " +
                      "VALUES (@Host, @ReceiveMail, @PeriodTime, @BackupPath, @IsolationPath, @NetAdapter, @EventsCode)";

                conn.Execute(sql, setting);
            }
        }

        /// <summary>
        /// Deleting an Id that does not exist affects no rows and raises no error.
        /// </summary>
        public void DeleteSetting(int id)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                string sql = "DELETE FROM Setting WHERE Id = @Id";
                conn.Execute(sql, new { Id = id });
            }
        }

        #endregion

        #region License Operations

        /// <summary>
        /// QueryFirst throws when no row matches the serial number, unlike GetSetting, which
        /// returns null. Only ActCode and ProductSN are filled in on the returned Setting.
        /// </summary>
        public Setting GetLience(string productSN)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                string sql = "SELECT ActCode,ProductSN FROM Setting WHERE ProductSN=@ProductSN";
                var param = new { ProductSN = productSN };
                var result = conn.QueryFirst<Setting>(sql, param);
                return result;
            }
        }

        #endregion

        /// <summary>
        /// Both paths go through Path.GetFullPath, so a relative value such as "backup" is stored
        /// as an absolute path resolved against the process's current directory.
        /// </summary>
        public void UpdateBackupAndIsolationPaths(string backupPath, string isolationPath)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                conn.Open();

                // 原始值（稽核用）
                string selectSql = _databaseType == "MSSQL"
                    ? "SELECT TOP 1 * FROM Setting"
                    : "SELECT * FROM Setting LIMIT 1";
                // If the table is empty, setting is null and the old values are logged as null.
                var setting = conn.QueryFirstOrDefault<Setting>(selectSql);
                var oldValue = JsonSerializer.Serialize(new { BackupPath = setting?.BackupPath, IsolationPath = setting?.IsolationPath });

                string sql = _databaseType == "MSSQL"
                    ? "UPDATE Setting SET BackupPath = @BackupPath, IsolationPath = @IsolationPath"
                    : "UPDATE Setting SET BackupPath = @BackupPath, IsolationPath = @IsolationPath";

                conn.Execute(sql, new {
                    BackupPath = System.IO.Path.GetFullPath(backupPath),
                    IsolationPath = System.IO.Path.GetFullPath(isolationPath)
                });

                // The new values are normalized again here in the same way as for the UPDATE, so
                // the logged values match what was stored.
                var newValue = JsonSerializer.Serialize(new {
                    BackupPath = System.IO.Path.GetFullPath(backupPath),
                    IsolationPath = System.IO.Path.GetFullPath(isolationPath)
                });

                // Writes one combined event-log entry holding the old and new values as JSON, then
                // one config-change audit entry for each path.
                EvnoRio.Utility.WriteLog(EvnoRio.Enum.EventCode.BackupIsolationSettingChanged, $"【異動備份與隔離設定】：原始{oldValue}，異動{newValue}");
                EvnoRio.ActionLogger.WriteConfigChange("BackupPath", setting?.BackupPath, System.IO.Path.GetFullPath(backupPath));
                EvnoRio.ActionLogger.WriteConfigChange("IsolationPath", setting?.IsolationPath, System.IO.Path.GetFullPath(isolationPath));
            }
        }

        /// <summary>
        /// currentPassword is matched against the stored YDPwd value, so the caller must pass the
        /// value exactly as it is stored, not plain text.
        /// </summary>
        public void ResetPassword(string currentPassword)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                conn.Open();

                // 讀出出廠密碼
                string selectSql = _databaseType == "MSSQL"
                    ? "SELECT TOP 1 DefaultYDPwd FROM Setting"
                    : "SELECT DefaultYDPwd FROM Setting LIMIT 1";
                // Null when the table is empty or the column is null; in that case IsSha256Hex is
                // false and the AES branch below receives null.
                var encryptedPwd = conn.QueryFirstOrDefault<string>(selectSql);

                // 首次登入留下的是 SHA-256，舊版才是 AES 密文；相容兩者。
                if (IsSha256Hex(encryptedPwd))
                {
                    // 明文不可逆，不能 ChangePwd（它會把雜湊再雜湊一次）；直接把現行密碼的儲存值強制改回出廠(密文雜湊)
                    string sql0 = _databaseType == "MSSQL"
                        ? "UPDATE Setting SET YDPwd = @NewPassword WHERE YDPwd = @OldPassword"
                        : "UPDATE Setting SET YDPwd = @NewPassword WHERE YDPwd = @OldPassword";
                    // The factory hash is written lower-cased. A row changes only if YDPwd equals
                    // currentPassword, so a wrong current value leaves the table as it is and
                    // writes no audit.
                    var p0 = new { NewPassword = encryptedPwd.ToLowerInvariant(), OldPassword = currentPassword };
                    if (conn.Execute(sql0, p0) > 0)
                    {
                        EvnoRio.ActionLogger.WriteConfigChange("YDPwd", "（原密碼）", "已變更", "重設為預設密碼");
                    }
                    return;
                }

                // The legacy form is decrypted to plain text so that ChangePwd can hash it the
                // same way it hashes any new password.
                var decryptedPassword = EvnoRio.Utility.AES_Decrypt(encryptedPwd, DefaultPwdAesKey, DefaultPwdAesIv);

                _pwdChangeNote = "重設為預設密碼";
                try { ChangePwd(decryptedPassword, currentPassword); }
                finally { _pwdChangeNote = null; }
            }
        }

        /// <summary>
        /// pwd_new is plain text and is hashed here; pwd_old_hash must equal the stored YDPwd. If
        /// no row matches, nothing changes and no exception is raised, so callers cannot tell
        /// success from failure.
        /// </summary>
        public void ChangePwd(string pwd_new, string pwd_old_hash)
        {
            pwd_new = EvnoRio.Utility.HashPassword(pwd_new);
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                conn.Open();

                string sql = _databaseType == "MSSQL"
                    ? "UPDATE Setting SET YDPwd = @NewPassword WHERE YDPwd = @OldPassword"
                    : "UPDATE Setting SET YDPwd = @NewPassword WHERE YDPwd = @OldPassword";

                var parameters = new { NewPassword = pwd_new, OldPassword = pwd_old_hash };
                int ra = conn.Execute(sql, parameters);
                if (ra > 0)
                {
                    // When ChangePwd is called directly, _pwdChangeNote is null and the entry
                    // carries no note.
                    EvnoRio.ActionLogger.WriteConfigChange("YDPwd", "（原密碼）", "已變更", _pwdChangeNote);
                }
            }
        }

        /// <summary>
        /// 判斷這次登入的密碼雜湊是否為「出廠預設密碼」。
        /// 原理：Setting.DefaultYDPwd 是出廠時 AES_Encrypt(明文) 的密文；只要明文 SHA-256 不等於登入密碼雜湊，
        /// 就表示非出廠（或已變更）。避免把出廠明文散落寫死在程式裡。
        /// </summary>
        public bool IsFactoryDefaultPassword(string pwdHash)
        {
            // Blank input returns false without touching the database.
            if (string.IsNullOrWhiteSpace(pwdHash)) return false;
            try
            {
                using (IDbConnection conn = _dbProvider.GetConnection())
                {
                    conn.Open();
                    string selectSql = _databaseType == "MSSQL"
                        ? "SELECT TOP 1 DefaultYDPwd FROM Setting"
                        : "SELECT DefaultYDPwd FROM Setting LIMIT 1";
                    string encPwd = conn.QueryFirstOrDefault<string>(selectSql);
                    // A missing or blank factory value also counts as not factory.
                    if (string.IsNullOrWhiteSpace(encPwd)) return false;
                    // 首次登入把出廠密碼留成 SHA-256；舊版是 AES 密文 → 還原明文再雜湊。兩者都支援。
                    string factorySha = IsSha256Hex(encPwd)
                        ? encPwd
                        : EvnoRio.Utility.HashDataWithSHA256(EvnoRio.Utility.AES_Decrypt(encPwd, DefaultPwdAesKey, DefaultPwdAesIv));
                    // Case is ignored, so an upper-case stored hash still matches a lower-case
                    // login hash of the same digest.
                    return string.Equals(factorySha, pwdHash, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch(Exception e) 
            {
                // Fail-open：判斷是否為出廠密碼失敗時一律視為「非出廠」照常登入，絕不能因此影響正常操作。
                EvnoRio.Utility.WriteLogToTextFile("Login", "W-64 判斷是否為出廠密碼失敗，視為非出廠密碼照常登入：" + e.Message);
                return false; 
            }
        }

        /// <summary>首次登入強制改預設密碼（不查目前密碼），沿用 ChangePwd 寫 PwdChange 稽核（附「首次登入強制變更」註記）。</summary>
        public void ChangePwdFirstLogin(string pwd_new, string pwd_old_hash)
        {
            // Runs the same conditional update as ChangePwd, so it still needs the stored hash of
            // the current password; only the audit note differs.
            _pwdChangeNote = "首次登入強制變更出廠密碼";
            try { ChangePwd(pwd_new, pwd_old_hash); }
            finally { _pwdChangeNote = null; }
        }

        /// <summary>
        /// True only for exactly 64 hex characters: a 63-character string, one with any non-hex
        /// character, or null is false and is handled as AES ciphertext.
        /// </summary>
        private static bool IsSha256Hex(string s)
        {
            return s != null && System.Text.RegularExpressions.Regex.IsMatch(s, "^[0-9a-fA-F]{64}$");
        }

        /// <summary>
        /// The timestamp is DateTime.Now in local time. The audit entry is written even when no row
        /// was updated.
        /// </summary>
        public void UpdateReceiveMail(string receiveMail)
        {
            string oldMail = null;
            // Reading the old address is best effort: any failure leaves oldMail null and the
            // update still goes ahead.
            try { oldMail = GetSetting()?.ReceiveMail; } catch { }
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                conn.Open();

                string sql = _databaseType == "MSSQL"
                    ? "UPDATE Setting SET ReceiveMail=@ReceiveMail, SettingsUpdatedAt=@SettingsUpdatedAt"
                    : "UPDATE Setting SET ReceiveMail=@ReceiveMail, SettingsUpdatedAt=@SettingsUpdatedAt";

                var parameters = new { ReceiveMail = receiveMail, SettingsUpdatedAt = DateTime.Now };
                conn.Execute(sql, parameters);
                EvnoRio.ActionLogger.WriteConfigChange("ReceiveMail", oldMail, receiveMail);
            }
        }

        /// <summary>
        /// 設定精靈完成時帶入主機名稱。
        /// 只在「目前是空的」時才寫入，絕不覆蓋使用者手動設定過的值。
        /// </summary>
        public bool UpdateHostIfEmpty(string host)
        {
            // A null, empty or blank host returns false without touching the database.
            if (string.IsNullOrWhiteSpace(host)) return false;
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                conn.Open();

                // The WHERE clause also treats a whitespace-only Host as empty. For example, a
                // stored "  " is replaced, but a stored "srv1" is kept and the method returns
                // false.
                string sql = _databaseType == "MSSQL"
                    ? "UPDATE Setting SET Host=@Host, SettingsUpdatedAt=@SettingsUpdatedAt WHERE Host IS NULL OR LTRIM(RTRIM(Host))=''"
                    : "UPDATE Setting SET Host=@Host, SettingsUpdatedAt=@SettingsUpdatedAt WHERE Host IS NULL OR TRIM(Host)=''";

                // The value is trimmed before it is stored and logged, so " srv1 " is written as
                // "srv1".
                var parameters = new { Host = host.Trim(), SettingsUpdatedAt = DateTime.Now };
                int ra = conn.Execute(sql, parameters);
                if (ra > 0)
                {
                    EvnoRio.ActionLogger.WriteConfigChange("Host", "", host.Trim(), "設定精靈完成時自動帶入主機名稱");
                }
                // True when at least one row was filled in.
                return ra > 0;
            }
        }

        public IEnumerable<LogFolderTable> GetAllLogFolderTable()
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                string sql = _databaseType == "MSSQL"
                    ? "SELECT * FROM LogFolderTable ORDER BY CreateDate DESC"
                    : "SELECT * FROM LogFolderTable ORDER BY CreateDate DESC";

                // Dapper buffers the results by default, so the list is fully read before the
                // connection is disposed.
                return conn.Query<LogFolderTable>(sql);
            }
        }


        #region 磁碟管理

        /// <summary>
        /// param must carry Folder, Path and CreateDate. Unlike the delete, no audit entry is
        /// written.
        /// </summary>
        public void IISLogsPathAdd(DynamicParameters param)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                string sql = _databaseType == "MSSQL"
                    ? "INSERT INTO LogFolderTable(Folder,Path,CreateDate) VALUES(@Folder,@Path,@CreateDate)"
                    : "INSERT INTO LogFolderTable(Folder,Path,CreateDate) VALUES(@Folder,@Path,@CreateDate)";

                conn.Execute(sql, param);
            }
        }

        public void IISLogsPathDelete(DynamicParameters param)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                string sql = _databaseType == "MSSQL"
                    ? "DELETE FROM LogFolderTable WHERE Path=@Path"
                    : "DELETE FROM LogFolderTable WHERE Path=@Path";

                // An audit entry is written only when a row was removed; the deleted path is read
                // back from param.
                if (conn.Execute(sql, param) > 0)
                    EvnoRio.ActionLogger.WriteConfigChange("IISLogFolder", Pv(param, "Path"), "", "刪除 IIS 紀錄資料夾");
            }
        }

        public IEnumerable<DiskTable> GetAllDiskTables()
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                string sql = _databaseType == "MSSQL"
                    ? "SELECT * FROM DiskTable ORDER BY Subject ASC"
                    : "SELECT * FROM DiskTable ORDER BY Subject ASC";

                return conn.Query<DiskTable>(sql);
            }
        }

        public void DiskInfoAdd(DynamicParameters param)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                string sql = _databaseType == "MSSQL"
                    ? "INSERT INTO DiskTable(Subject,Label,FireLine) VALUES(@Subject,@Label,@FireLine)"
                    : "INSERT INTO DiskTable(Subject,Label,FireLine) VALUES(@Subject,@Label,@FireLine)";

                conn.Execute(sql, param);
            }
        }

        /// <summary>
        /// Removes every row with the given Subject, with no audit entry.
        /// </summary>
        public void DiskInfoDelete(DynamicParameters param)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                conn.Open();

                string sql = _databaseType == "MSSQL"
                    ? "DELETE FROM DiskTable WHERE Subject=@Subject"
                    : "DELETE FROM DiskTable WHERE Subject=@Subject";

                conn.Execute(sql, param);
            }
        }
        #endregion

        /// <summary>
        /// Updates every MailServers row, and param must supply all seven named values. No audit
        /// entry is written.
        /// </summary>
        public void EmailServerSave(DynamicParameters param)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                conn.Open();

                string sql = _databaseType == "MSSQL"
                    ? "UPDATE MailServers SET SenderName=@SenderName,SenderMail=@SenderMail,SMTPHost=@SMTPHost,Port=@Port,Account=@Account,Password=@Password,EnableSsl=@EnableSsl"
                    : "UPDATE MailServers SET SenderName=@SenderName,SenderMail=@SenderMail,SMTPHost=@SMTPHost,Port=@Port,Account=@Account,Password=@Password,EnableSsl=@EnableSsl";

                conn.Execute(sql, param);
            }
        }

        public void HostInfoSave(DynamicParameters param)
        {
            // 語意稽核：UPDATE 前先讀舊值
            EvnoRio.BasicInfo oldInfo = null;
            // The old values come through a separately constructed BasicInfoRepository. If that
            // read fails, oldInfo stays null and the per-field audit below is skipped, but the
            // update still runs.
            try { oldInfo = new EvnoRio.Repositories.BasicInfoRepository().GetBasicInfo(); } catch { }

            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                conn.Open();

                // 本頁永遠送入目前的設定時間戳。
                param.Add("SettingsUpdatedAt", DateTime.Now);

                // 網路高流量警示連動參數：只送 UI 實際有帶入的鍵，
                // 欄位不存在時（升級空窗期）資料庫會整句語法錯誤，故送入前再過濾一次。
                string extraCols = "";
                if (param.ParameterNames.Contains("NetworkHighThresholdKBps"))
                {
                    bool hasCol = false;
                    // If the column check throws, hasCol stays false and the threshold is left out
                    // of the UPDATE even though the caller supplied it.
                    try { hasCol = new EvnoRio.Repositories.BasicInfoRepository().HasNetworkHighThresholdColumn(); } catch { }
                    if (hasCol)
                        extraCols = ",NetworkHighThresholdKBps=@NetworkHighThresholdKBps";
                }

                string sql = _databaseType == "MSSQL"
                    ? "UPDATE Setting SET NetAdapter=@NetAdapter,EventsCode=@EventsCode,CpuThreshold=@CpuThreshold,MemoryThreshold=@MemoryThreshold,SettingsUpdatedAt=@SettingsUpdatedAt "
                    : "UPDATE Setting SET NetAdapter=@NetAdapter,EventsCode=@EventsCode,CpuThreshold=@CpuThreshold,MemoryThreshold=@MemoryThreshold,SettingsUpdatedAt=@SettingsUpdatedAt ";
                // Example: with the column present, the SQL ends in
                // "SettingsUpdatedAt=@SettingsUpdatedAt,NetworkHighThresholdKBps=@NetworkHighThresholdKBps
                // ", with the trailing space trimmed before the comma is added.
                if (extraCols.Length > 0)
                    sql = sql.TrimEnd() + extraCols + " ";

                conn.Execute(sql, param);

                // 逐欄寫語意審計
                if (oldInfo != null)
                {
                    // An entry is written for each field on every save, whether or not its value
                    // changed; values missing from param are logged as null through Pv.
                    EvnoRio.ActionLogger.WriteConfigChange("NetAdapter", oldInfo.NetAdapter, Pv(param, "NetAdapter"));
                    EvnoRio.ActionLogger.WriteConfigChange("EventsCode",
                        oldInfo.EventIDs == null ? "" : string.Join(",", oldInfo.EventIDs), Pv(param, "EventsCode"));
                    EvnoRio.ActionLogger.WriteConfigChange("CpuThreshold",
                        oldInfo.CpuThreshold.ToString(), Pv(param, "CpuThreshold"));
                    EvnoRio.ActionLogger.WriteConfigChange("MemoryThreshold",
                        oldInfo.MemoryThreshold.ToString(), Pv(param, "MemoryThreshold"));
                    // 網路高流量連動是「可選欄位」，只在實際寫入時才記錄。
                    if (extraCols.Length > 0)
                        EvnoRio.ActionLogger.WriteConfigChange("NetworkHighThresholdKBps",
                            oldInfo.NetworkHighThresholdKBps.ToString(), Pv(param, "NetworkHighThresholdKBps"));
                }
            }
        }

        /// <summary>
        /// Returns the parameter's value as a string; any failure reading it, such as a name that
        /// was never added, gives null instead of an exception.
        /// </summary>
        private static string Pv(DynamicParameters p, string name)
        {
            try { return p.Get<object>(name)?.ToString(); } catch { return null; }
        }
    }
}
