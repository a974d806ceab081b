/*
 * Keeps the data-sync configuration and its on/off flag, choosing SQL by whether the database type
 * is "MSSQL" or the SQLite-style dialect. EnsureTableExists creates SyncSetting and RunServices
 * when they are missing, seeds a disabled DataSync row, and adds SettingsUpdatedAt to the Setting
 * table. GetSyncSetting reads one row and decrypts the key, and UpsertSyncSetting encrypts the key
 * before writing and logs each change. IsSyncEnabled and SetSyncEnabled read and write the
 * RunServices row named by SyncServiceName, and SetSyncEnabled also stamps
 * Setting.SettingsUpdatedAt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using EvnoRio.DataAccess;

namespace EvnoRio.Repositories
{
    public class SyncSettingRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        private readonly string _databaseType;
        /// <summary>
        /// RunServices key for the sync flag; IsSyncEnabled, SetSyncEnabled and the seeding in
        /// EnsureTableExists all match rows by this exact string.
        /// </summary>
        public const string SyncServiceName = "DataSync";

        public SyncSettingRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider ?? throw new ArgumentNullException(nameof(dbProvider));
            _databaseType = databaseType ?? throw new ArgumentNullException(nameof(databaseType));
        }

        public SyncSettingRepository()
        {
            _databaseType = Utility.DatabaseType;
            var connectionString = Utility.ConnectionString;

            // Fails at construction when Utility's settings are empty, not at the first query.
            if (string.IsNullOrEmpty(_databaseType) || string.IsNullOrEmpty(connectionString))
            {
                throw new InvalidOperationException("Database configuration is missing.");
            }

            _dbProvider = DatabaseFactory.CreateDatabaseProvider(_databaseType, connectionString);
        }

        public void EnsureTableExists()
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // Only the exact, case-sensitive string "MSSQL" selects the T-SQL branch; every
                // other value takes the SQLite-style SQL, here and in each later dialect check.
                string sql = _databaseType == "MSSQL"
                    ? @"IF OBJECT_ID(N'SyncSetting', N'U') IS NULL
                        CREATE TABLE SyncSetting (ApiUrl NVARCHAR(500), ApiKey NVARCHAR(500), IntervalMinutes INT DEFAULT 5, BatchSize INT DEFAULT 100)"
                    : "CREATE TABLE IF NOT EXISTS SyncSetting (ApiUrl TEXT, ApiKey TEXT, IntervalMinutes INTEGER DEFAULT 5, BatchSize INTEGER DEFAULT 100)";
                // Both variants create the table only when it is absent, so EnsureTableExists can
                // run repeatedly.
                connection.Execute(sql);

                // Create RunServices entry for DataSync if not exists
                sql = _databaseType == "MSSQL"
                    ? @"IF OBJECT_ID(N'RunServices', N'U') IS NULL
                        CREATE TABLE RunServices (ServiceName NVARCHAR(100), isEnabled INT DEFAULT 0)"
                    : "CREATE TABLE IF NOT EXISTS RunServices (ServiceName TEXT, isEnabled INTEGER DEFAULT 0)";
                connection.Execute(sql);

                // The DataSync row is inserted only when the count is 0, so reruns add no
                // duplicate, and it starts with isEnabled 0, so sync stays off until
                // SetSyncEnabled(true).
                var exists = connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM RunServices WHERE ServiceName = @ServiceName",
                    new { ServiceName = SyncServiceName });
                if (exists == 0)
                {
                    connection.Execute(
                        "INSERT INTO RunServices (ServiceName, isEnabled) VALUES (@ServiceName, 0)",
                        new { ServiceName = SyncServiceName });
                }

                // 確保 Setting 表有 SettingsUpdatedAt 欄位（舊部署可能沒有）
                EnsureSettingsUpdatedAtColumnExists(connection);
            }
        }

        /// <summary>
        /// Runs on the caller's already open connection and expects the Setting table to exist.
        /// </summary>
        private void EnsureSettingsUpdatedAtColumnExists(System.Data.IDbConnection connection)
        {
            // MSSQL：欄位不存在時才 ALTER
            if (_databaseType == "MSSQL")
            {
                connection.Execute(@"
                    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE Name = N'SettingsUpdatedAt' AND Object_ID = Object_ID(N'Setting'))
                        ALTER TABLE [Setting] ADD [SettingsUpdatedAt] DATETIME NULL");
                return;
            }

            // SQLite：先查欄位是否存在再 ALTER
            var columns = connection.Query("PRAGMA table_info(Setting)");
            if (!columns.Any(c => string.Equals((string)((IDictionary<string, object>)c)["name"], "SettingsUpdatedAt", StringComparison.OrdinalIgnoreCase)))
            {
                connection.Execute("ALTER TABLE [Setting] ADD [SettingsUpdatedAt] DATETIME NULL");
            }
        }

        public SyncSetting GetSyncSetting()
        {
            using (var connection = _dbProvider.GetConnection())
            {
                string sql = _databaseType == "MSSQL"
                    ? "SELECT TOP 1 ApiUrl, ApiKey, IntervalMinutes, BatchSize FROM SyncSetting"
                    : "SELECT ApiUrl, ApiKey, IntervalMinutes, BatchSize FROM SyncSetting LIMIT 1";

                // Returns null when SyncSetting is empty. The nullable DTO columns let a NULL
                // IntervalMinutes or BatchSize fall back to 5 and 100, the same as the column
                // defaults.
                var dto = connection.QueryFirstOrDefault<SyncSettingDTO>(sql);
                if (dto == null) return null;

                return new SyncSetting
                {
                    ApiUrl = dto.ApiUrl ?? "",
                    ApiKey = DecryptApiKey(dto.ApiKey),
                    IntervalMinutes = dto.IntervalMinutes ?? 5,
                    BatchSize = dto.BatchSize ?? 100
                };
            }
        }

        public void UpsertSyncSetting(SyncSetting setting)
        {
            // 先讀舊值作為 from
            SyncSetting old = null;
            // A failed read leaves old null, so the logged "from" values below become null.
            try { old = GetSyncSetting(); } catch { }

            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();

                // Encrypt API key before storing
                var encryptedApiKey = string.IsNullOrEmpty(setting.ApiKey)
                    ? ""
                    : Utility.AES_Encrypt(setting.ApiKey);

                // With any existing row, the UPDATE has no WHERE and rewrites every row. For
                // example, with two rows both get the new values, and GetSyncSetting returns one
                // of them.
                var existing = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM SyncSetting");

                var sql = existing > 0
                    ? "UPDATE SyncSetting SET ApiUrl = @ApiUrl, ApiKey = @ApiKey, IntervalMinutes = @IntervalMinutes, BatchSize = @BatchSize"
                    : "INSERT INTO SyncSetting (ApiUrl, ApiKey, IntervalMinutes, BatchSize) VALUES (@ApiUrl, @ApiKey, @IntervalMinutes, @BatchSize)";

                connection.Execute(sql, new SyncSettingDTO
                {
                    ApiUrl = setting.ApiUrl ?? "",
                    ApiKey = encryptedApiKey,
                    IntervalMinutes = setting.IntervalMinutes,
                    BatchSize = setting.BatchSize
                });

                // 記錄異動
                ActionLogger.WriteConfigChange("SyncSetting.ApiUrl", old?.ApiUrl, setting.ApiUrl ?? "");
                // Every field is passed to the logger on each save; old?.X.ToString() yields null
                // when no previous setting was read.
                ActionLogger.WriteConfigChange("SyncSetting.IntervalMinutes", old?.IntervalMinutes.ToString(), setting.IntervalMinutes.ToString());
                ActionLogger.WriteConfigChange("SyncSetting.BatchSize", old?.BatchSize.ToString(), setting.BatchSize.ToString());
                // API key 敏感，只記是否變更
                if (!string.Equals(old?.ApiKey ?? "", setting.ApiKey ?? "", StringComparison.Ordinal))
                {
                    // The old key is already decrypted by GetSyncSetting, so plaintext is compared
                    // with plaintext. Only fixed labels for not set, original key, cleared or
                    // changed are logged, never the key itself.
                    ActionLogger.WriteConfigChange("SyncSetting.ApiKey", string.IsNullOrEmpty(old?.ApiKey) ? "未設定" : "（原金鑰）",
                        string.IsNullOrEmpty(setting.ApiKey) ? "已清除" : "已變更");
                }
            }
        }

        public bool IsSyncEnabled()
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                var enabled = connection.QueryFirstOrDefault<bool?>(
                    "SELECT isEnabled FROM RunServices WHERE ServiceName = @ServiceName",
                    new { ServiceName = SyncServiceName });

                // A missing DataSync row or a NULL isEnabled reads as false.
                return enabled.HasValue && Convert.ToBoolean(enabled);
            }
        }

        public void SetSyncEnabled(bool enabled)
        {
            // 先讀舊值
            bool? oldVal = null;
            // A failed read is swallowed so the flag is still written; the logged old value is
            // then empty.
            try { oldVal = IsSyncEnabled(); } catch { }

            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                var updated = connection.Execute(
                    "UPDATE RunServices SET isEnabled = @Enabled WHERE ServiceName = @ServiceName",
                    new { ServiceName = SyncServiceName, Enabled = enabled ? 1 : 0 });

                // Zero affected rows means the DataSync row is missing, so it is inserted with the
                // requested value.
                if (updated == 0)
                {
                    connection.Execute(
                        "INSERT INTO RunServices (ServiceName, isEnabled) VALUES (@ServiceName, @Enabled)",
                        new { ServiceName = SyncServiceName, Enabled = enabled ? 1 : 0 });
                }

                // After logging, every Setting row gets SettingsUpdatedAt set to local
                // DateTime.Now, which needs the column added by EnsureTableExists.
                ActionLogger.WriteConfigChange(
                    $"RunServices.{SyncServiceName}",
                    oldVal?.ToString() ?? "",
                    enabled.ToString());

                // Update settings timestamp
                connection.Execute("UPDATE Setting SET SettingsUpdatedAt = @Timestamp",
                    new { Timestamp = DateTime.Now });
            }
        }

        /// <summary>
        /// Null or empty stored values give "". If decryption throws, the stored text is returned
        /// unchanged, so a key stored unencrypted still reads back.
        /// </summary>
        private static string DecryptApiKey(string storedValue)
        {
            if (string.IsNullOrEmpty(storedValue))
                return "";

            try
            {
                return Utility.AES_Decrypt(storedValue);
            }
            catch
            {
                return storedValue;
            }
        }
    }

    /// <summary>
    /// Holds the plaintext API key; the 5 and 100 defaults match the table defaults and
    /// GetSyncSetting's fallbacks.
    /// </summary>
    public class SyncSetting
    {
        public string ApiUrl { get; set; } = "";
        public string ApiKey { get; set; } = "";
        public int IntervalMinutes { get; set; } = 5;
        public int BatchSize { get; set; } = 100;
    }

    /// <summary>
    /// Mirrors the stored row: ApiKey is the encrypted form, and the nullable ints let NULL columns
    /// map without error. UpsertSyncSetting also uses it as the parameter object for its writes.
    /// </summary>
    public class SyncSettingDTO
    {
        public string ApiUrl { get; set; }
        public string ApiKey { get; set; }
        public int? IntervalMinutes { get; set; }
        public int? BatchSize { get; set; }
    }
}
