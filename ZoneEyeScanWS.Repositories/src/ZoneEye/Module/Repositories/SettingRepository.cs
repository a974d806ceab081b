/*
 * Reads and writes rows of the Setting table through Dapper. Setting is the row model, and its
 * property names match both the columns and the @ parameters. Each method takes a new connection
 * from the injected provider and disposes it on return. UpdateBackupAndIsolationPaths first
 * snapshots the current paths, then rewrites both path columns as absolute paths, then logs the
 * before and after values as JSON.
 */
using Dapper;
using System.Collections.Generic;
using System.IO;

using EvnoRio;
using EvnoRio.DataAccess;

namespace ZoneEye.Module.Repositories
{
    public class SettingRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        /// <summary>
        /// Compared against the exact, case-sensitive string "MSSQL" when the update and insert
        /// methods pick their SQL text.
        /// </summary>
        private readonly string _databaseType;

        public SettingRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        // 取得所有 Setting
        public IEnumerable<Setting> GetAllSettings()
        {
            using var db = _dbProvider.GetConnection();
            string query = "SELECT * FROM Setting";
            // Dapper's Query buffers rows into a list by default, so the result is fully read
            // before the using declaration disposes the connection.
            return db.Query<Setting>(query);
        }

        // 根據 ID 取得 Setting
        public Setting GetSettingById(int id)
        {
            using var db = _dbProvider.GetConnection();
            string query = "SELECT * FROM Setting WHERE Id = @Id";
            return db.QueryFirstOrDefault<Setting>(query, new { Id = id });
        }

        // 更新 Setting
        public void UpdateSetting(Setting setting)
        {
            using var db = _dbProvider.GetConnection();
            string query = _databaseType == "MSSQL"
                ? "UPDATE Setting SET Host = @Host, ReceiveMail = @ReceiveMail, PeriodTime = @PeriodTime, BackupPath = @BackupPath, IsolationPath = @IsolationPath WHERE Id = @Id"
                : "UPDATE Setting SET Host = @Host, ReceiveMail = @ReceiveMail, PeriodTime = @PeriodTime, BackupPath = @BackupPath, IsolationPath = @IsolationPath WHERE Id = @Id";

            // Setting's properties bind to the same-named parameters and Id picks the row; an Id
            // that matches nothing updates zero rows without error, because the affected count is
            // discarded.
            db.Execute(query, setting);
        }

        // 新增 Setting
        public void InsertSetting(Setting setting)
        {
            using var db = _dbProvider.GetConnection();
            string query = _databaseType == "MSSQL"
                ? "INSERT INTO Setting (Host, ReceiveMail, PeriodTime, BackupPath, IsolationPath) VALUES (@Host, @ReceiveMail, @PeriodTime, @BackupPath, @IsolationPath)"
                : "INSERT INTO Setting (Host, ReceiveMail, PeriodTime, BackupPath, IsolationPath) VALUES (@Host, @ReceiveMail, @PeriodTime, @BackupPath, @IsolationPath)";

            // Id is not in the column list, so any Id on the passed object is not written.
            db.Execute(query, setting);
        }

        // 刪除 Setting
        public void DeleteSetting(int id)
        {
            using var db = _dbProvider.GetConnection();
            string query = "DELETE FROM Setting WHERE Id = @Id";
            db.Execute(query, new { Id = id });
        }

        public void UpdateBackupAndIsolationPaths(string backupPath, string isolationPath)
        {
            using (var connection = _dbProvider.GetConnection())
            {
                // 確保 connection 打開
                connection.Open();
                string sql = "SELECT * FROM Setting";
                // With no WHERE or ORDER BY, this reads whichever row the database returns first;
                // on an empty table setting is null and the snapshot becomes
                // {"BackupPath":null,"IsolationPath":null}.
                Setting setting = connection.QueryFirstOrDefault<Setting>(sql);
                var settingBefore = System.Text.Json.JsonSerializer.Serialize(new { setting?.BackupPath, setting?.IsolationPath });

                // There is no WHERE clause, so every row of Setting gets the new paths.
                string query = @"UPDATE Setting SET BackupPath = @BackupPath, IsolationPath = @IsolationPath";
                // GetFullPath resolves relative input against the process's current directory, so
                // "bak" becomes that directory plus \bak; null or empty input throws before
                // anything is written or logged.
                connection.Execute(query, new
                {
                    BackupPath = Path.GetFullPath(backupPath), // 組合為絕對路徑(取消相對路徑)
                    IsolationPath = Path.GetFullPath(isolationPath)
                });
                // Recomputed with the same GetFullPath calls, so the logged values match what was
                // stored.
                var settingAfter = System.Text.Json.JsonSerializer.Serialize(new { BackupPath = Path.GetFullPath(backupPath), IsolationPath = Path.GetFullPath(isolationPath) });

                // 寫log活動紀錄(安全事件代碼：326 系統_設定變更)
                Utility.WriteLog("326", $"【異動備份與隔離設定】：原始{settingBefore}，異動{settingAfter}");
            }
        }

    }

    // Setting 資料模型
    public class Setting
    {
        public int Id { get; set; }
        public required string Host { get; set; }
        public required string ReceiveMail { get; set; }
        public int PeriodTime { get; set; }
        public required string BackupPath { get; set; }
        public required string IsolationPath { get; set; }
    }
}
