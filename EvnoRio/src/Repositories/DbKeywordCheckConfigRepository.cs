using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using EvnoRio.DataAccess;
using EvnoRio.DbKeyword;
using EvnoRio.WebLog;

namespace EvnoRio.Repositories
{
    /// <summary>
    /// 資料庫關鍵字與SQL注入檢查設定資料庫存取物件
    /// </summary>
    public class DbKeywordCheckConfigRepository
    {
        /// <summary>
        /// Supplies a fresh connection to every method; no connection is kept open between calls.
        /// </summary>
        private readonly IDatabaseProvider _dbProvider;
        /// <summary>
        /// Compared with "MSSQL" by exact, case-sensitive equality, so any other value, including
        /// "mssql" or an empty string, selects the SQLite statements.
        /// </summary>
        private readonly string _databaseType;

        /// <summary>
        /// Key of this checker's row in the shared RunServices table, used by EnsureTablesExists,
        /// IsCheckerEnabled and SetCheckerEnabled.
        /// </summary>
        public const string CheckerServiceName = "DbKeywordChecker";

        /// <summary>
        /// Null arguments throw at once; an empty databaseType is accepted and then picks the
        /// SQLite branch everywhere.
        /// </summary>
        public DbKeywordCheckConfigRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider ?? throw new ArgumentNullException(nameof(dbProvider));
            _databaseType = databaseType ?? throw new ArgumentNullException(nameof(databaseType));
        }

        /// <summary>
        /// Builds the provider from Utility's global settings and throws before creating it if
        /// either the type or the connection string is null or empty.
        /// </summary>
        public DbKeywordCheckConfigRepository()
        {
            _databaseType = Utility.DatabaseType;
            string cs = Utility.ConnectionString;
            if (string.IsNullOrEmpty(_databaseType) || string.IsNullOrEmpty(cs))
            {
                throw new InvalidOperationException("Database configuration is missing.");
            }
            _dbProvider = DatabaseFactory.CreateDatabaseProvider(_databaseType, cs);
        }

        /// <summary>
        /// 建立資料表(若不存在)
        /// </summary>
        public void EnsureTablesExists()
        {
            using (var connection = _dbProvider.GetConnection())
            {
                // Statements run in order on one connection: the three tables first, then column
                // upgrades, then RunServices, then seed rows.
                connection.Open();

                // The MSSQL text wraps CREATE TABLE in an OBJECT_ID existence test so the method
                // can run on every start; TargetPassword holds the encrypted text written by
                // UpsertTarget.
                string sqlTarget = _databaseType == "MSSQL"
                    ? @"IF OBJECT_ID(N'DbKeywordCheckTarget', N'U') IS NULL
                        CREATE TABLE DbKeywordCheckTarget (
                            TargetId INT IDENTITY(1,1) PRIMARY KEY,
                            DbType NVARCHAR(20) DEFAULT 'MSSQL',
                            TargetServer NVARCHAR(200),
                            TargetDatabase NVARCHAR(200),
                            TargetUser NVARCHAR(100),
                            TargetPassword NVARCHAR(500),
                            ExcludeTables NVARCHAR(MAX),
                            IsEnabled INT DEFAULT 1)"
                    : @"CREATE TABLE IF NOT EXISTS DbKeywordCheckTarget (
                        TargetId INTEGER PRIMARY KEY AUTOINCREMENT,
                        DbType TEXT DEFAULT 'MSSQL',
                        TargetServer TEXT,
                        TargetDatabase TEXT,
                        TargetUser TEXT,
                        TargetPassword TEXT,
                        ExcludeTables TEXT,
                        IsEnabled INTEGER DEFAULT 1)";
                connection.Execute(sqlTarget);

                // Source distinguishes locally edited rules ('Local') from rules cached from a
                // central list ('Central'), which ReplaceCentralRules deletes and reinserts as a
                // group.
                string sqlRule = _databaseType == "MSSQL"
                    ? @"IF OBJECT_ID(N'DbKeywordCheckRule', N'U') IS NULL
                        CREATE TABLE DbKeywordCheckRule (
                            RuleId INT IDENTITY(1,1) PRIMARY KEY,
                            RuleName NVARCHAR(200),
                            RuleType NVARCHAR(20),
                            Category NVARCHAR(20),
                            Pattern NVARCHAR(1000),
                            SqlPrefilter NVARCHAR(1000),
                            Source NVARCHAR(20) DEFAULT 'Local',
                            IsEnabled INT DEFAULT 1,
                            UpdatedAt DATETIME)"
                    : @"CREATE TABLE IF NOT EXISTS DbKeywordCheckRule (
                        RuleId INTEGER PRIMARY KEY AUTOINCREMENT,
                        RuleName TEXT,
                        RuleType TEXT,
                        Category TEXT,
                        Pattern TEXT,
                        SqlPrefilter TEXT,
                        Source TEXT DEFAULT 'Local',
                        IsEnabled INTEGER DEFAULT 1,
                        UpdatedAt DATETIME)";
                connection.Execute(sqlRule);

                // Holds one row with Id 1; Id has no identity, so every insert in this class
                // supplies 1 explicitly. ReminderDays, NotifyResolved and BuiltinAttackEnabled are
                // added afterwards by ALTER so older tables receive them as well.
                string sqlSetting = _databaseType == "MSSQL"
                    ? @"IF OBJECT_ID(N'DbKeywordCheckSetting', N'U') IS NULL
                        CREATE TABLE DbKeywordCheckSetting (
                            Id INT PRIMARY KEY,
                            CheckPeriodMinutes INT DEFAULT 1440,
                            ScanWindowStart NVARCHAR(5),
                            ScanWindowEnd NVARCHAR(5),
                            MaxRowsPerTable BIGINT DEFAULT 5000000,
                            BigTableMode NVARCHAR(20) DEFAULT 'Sample',
                            TableDelaySeconds INT DEFAULT 3,
                            UpdatedAt DATETIME)"
                    : @"CREATE TABLE IF NOT EXISTS DbKeywordCheckSetting (
                        Id INTEGER PRIMARY KEY,
                        CheckPeriodMinutes INTEGER DEFAULT 1440,
                        ScanWindowStart TEXT,
                        ScanWindowEnd TEXT,
                        MaxRowsPerTable INTEGER DEFAULT 5000000,
                        BigTableMode TEXT DEFAULT 'Sample',
                        TableDelaySeconds INTEGER DEFAULT 3,
                        UpdatedAt DATETIME)";
                connection.Execute(sqlSetting);
                // Both upgrades ALTER DbKeywordCheckSetting, so they must come after the CREATE
                // above.
                EnsureAlertColumns(connection);
                EnsureAttackSettings(connection);

                // ServiceName has no key or unique constraint here; uniqueness of the checker row
                // relies on the count check below and on SetCheckerEnabled updating before it
                // inserts.
                string sqlService = _databaseType == "MSSQL"
                    ? @"IF OBJECT_ID(N'RunServices', N'U') IS NULL
                        CREATE TABLE RunServices (ServiceName NVARCHAR(100), isEnabled INT DEFAULT 0)"
                    : @"CREATE TABLE IF NOT EXISTS RunServices (ServiceName TEXT, isEnabled INTEGER DEFAULT 0)";
                connection.Execute(sqlService);

                // 確保服務紀錄存在
                string checkSvc = "SELECT COUNT(*) FROM RunServices WHERE ServiceName = @ServiceName";
                int svcCount = connection.ExecuteScalar<int>(checkSvc, new { ServiceName = CheckerServiceName });
                // The row is inserted disabled and only when absent, so a later run never resets
                // an operator's on/off choice.
                if (svcCount == 0)
                {
                    string insertSvc = "INSERT INTO RunServices (ServiceName, isEnabled) VALUES (@ServiceName, 0)";
                    connection.Execute(insertSvc, new { ServiceName = CheckerServiceName });
                }

                // 自動生成檢查規則範本 (當資料表第一次建立時)
                string ruleCntSql = "SELECT COUNT(*) FROM DbKeywordCheckRule";
                int ruleCount = connection.ExecuteScalar<int>(ruleCntSql);
                // Seeding depends only on the table being empty, so a table whose rules were all
                // deleted is seeded again on the next run.
                if (ruleCount == 0)
                {
                    var defaults = GetDefaultRules();
                    foreach (var r in defaults)
                    {
                        string insertRule = @"INSERT INTO DbKeywordCheckRule (RuleName, RuleType, Category, Pattern, SqlPrefilter, Source, IsEnabled, UpdatedAt)
                          VALUES (@RuleName, @RuleType, @Category, @Pattern, @SqlPrefilter, @Source, @IsEnabled, @UpdatedAt)";
                        // Source and IsEnabled are taken from the rule objects as GetDefaultRules
                        // builds them, i.e. whatever DbKeywordCheckRule initialises them to, since
                        // the list sets neither.
                        connection.Execute(insertRule, new {
                            r.RuleName,
                            r.RuleType,
                            r.Category,
                            r.Pattern,
                            r.SqlPrefilter,
                            r.Source,
                            IsEnabled = r.IsEnabled ? 1 : 0,
                            UpdatedAt = DateTime.Now
                        });
                    }
                }
            }
        }

        /// <summary>
        /// 基本內建常見規則
        /// </summary>
        public static List<DbKeywordCheckRule> GetDefaultRules()
        {
            // Two plain keyword rules and two regex rules. The regex rules carry a LIKE pattern in
            // SqlPrefilter, in SQL Server bracket syntax, so candidate rows can be narrowed in SQL
            // before the regex runs; "A123456789" passes both the prefilter and the regex of the
            // third rule. The card prefilter only asks for four consecutive digits, so it passes
            // more rows than the regex accepts.
            return new List<DbKeywordCheckRule>
            {
                new DbKeywordCheckRule { RuleName = "植入eval呼叫", RuleType = "Keyword", Category = "Tamper", Pattern = "eval(" },
                new DbKeywordCheckRule { RuleName = "base64解碼呼叫", RuleType = "Keyword", Category = "Tamper", Pattern = "base64_decode" },
                new DbKeywordCheckRule { RuleName = "身分證字號", RuleType = "Regex", Category = "PII", Pattern = "[A-Z][12]\\d{8}", SqlPrefilter = "%[A-Z][12][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]%" },
                new DbKeywordCheckRule { RuleName = "信用卡號", RuleType = "Regex", Category = "PII", Pattern = "\\d{4}[- ]?\\d{4}[- ]?\\d{4}[- ]?\\d{4}", SqlPrefilter = "%[0-9][0-9][0-9][0-9]%" }
            };
        }

        // ================ 設定操作 ================

        public DbKeywordCheckSetting GetSetting()
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // Same query in both dialects; only the row-limiting syntax differs (TOP 1 against
                // LIMIT 1).
                string sql = _databaseType == "MSSQL" ? "SELECT TOP 1 * FROM DbKeywordCheckSetting WHERE Id = 1" : "SELECT * FROM DbKeywordCheckSetting WHERE Id = 1 LIMIT 1";
                var setting = connection.QueryFirstOrDefault<DbKeywordCheckSetting>(sql);
                // With no row yet, an unsaved object holding the class defaults is returned, so
                // callers never receive null.
                return setting ?? new DbKeywordCheckSetting();
            }
        }

        /// <summary>
        /// Writes the six scan fields of row Id 1, choosing UPDATE or INSERT from a separate count
        /// query; the old row is read first purely for the audit entries.
        /// </summary>
        public void UpsertSetting(DbKeywordCheckSetting setting)
        {
            DbKeywordCheckSetting oldS = null;
            // A failed read leaves oldS null, and the audit calls below then log null as the old
            // values while the save goes ahead.
            try { oldS = GetSetting(); } catch { /* 取不到就不影響實際儲存 */ }
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // Deliberately leaves ReminderDays, NotifyResolved and BuiltinAttackEnabled alone;
                // those columns are written only by UpdateAlertSetting and SaveAttackSettings.
                string sql = @"UPDATE DbKeywordCheckSetting SET CheckPeriodMinutes = @CheckPeriodMinutes, ScanWindowStart = @ScanWindowStart,
                        ScanWindowEnd = @ScanWindowEnd, MaxRowsPerTable = @MaxRowsPerTable, BigTableMode = @BigTableMode,
                        TableDelaySeconds = @TableDelaySeconds, UpdatedAt = @UpdatedAt WHERE Id = 1";

                string checkSql = "SELECT COUNT(*) FROM DbKeywordCheckSetting WHERE Id = 1";
                int count = connection.ExecuteScalar<int>(checkSql);
                if (count == 0)
                {
                    sql = @"INSERT INTO DbKeywordCheckSetting (Id, CheckPeriodMinutes, ScanWindowStart, ScanWindowEnd, MaxRowsPerTable, BigTableMode, TableDelaySeconds, UpdatedAt)
                        VALUES (1, @CheckPeriodMinutes, @ScanWindowStart, @ScanWindowEnd, @MaxRowsPerTable, @BigTableMode, @TableDelaySeconds, @UpdatedAt)";
                }

                // Null window ends are stored as "" and a null mode as "Sample"; the numeric
                // fields are written exactly as given, without range checks.
                connection.Execute(sql, new
                {
                    setting.CheckPeriodMinutes,
                    ScanWindowStart = setting.ScanWindowStart ?? "",
                    ScanWindowEnd = setting.ScanWindowEnd ?? "",
                    setting.MaxRowsPerTable,
                    BigTableMode = setting.BigTableMode ?? "Sample",
                    setting.TableDelaySeconds,
                    UpdatedAt = DateTime.Now
                });
                // Logged after the write, one entry per field. The window is logged as
                // "start-end", so clearing "02:00"-"05:00" records "02:00-05:00" becoming "-".
                ActionLogger.WriteConfigChange("DbKeyword.CheckPeriodMinutes", oldS?.CheckPeriodMinutes.ToString(), setting.CheckPeriodMinutes.ToString());
                ActionLogger.WriteConfigChange("DbKeyword.ScanWindow", (oldS?.ScanWindowStart) + "-" + (oldS?.ScanWindowEnd), (setting.ScanWindowStart ?? "") + "-" + (setting.ScanWindowEnd ?? ""));
                ActionLogger.WriteConfigChange("DbKeyword.MaxRowsPerTable", oldS?.MaxRowsPerTable.ToString(), setting.MaxRowsPerTable.ToString());
                ActionLogger.WriteConfigChange("DbKeyword.BigTableMode", oldS?.BigTableMode, setting.BigTableMode ?? "Sample");
                ActionLogger.WriteConfigChange("DbKeyword.TableDelaySeconds", oldS?.TableDelaySeconds.ToString(), setting.TableDelaySeconds.ToString());
            }
        }

        /// <summary>
        /// Adds ReminderDays (default 7) and NotifyResolved (default 1) when missing; NOT NULL with
        /// a DEFAULT lets the ALTER succeed on a table that already has rows.
        /// </summary>
        private void EnsureAlertColumns(IDbConnection connection)
        {
            if (_databaseType == "MSSQL")
            {
                connection.Execute(@"
                    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE Name = N'ReminderDays' AND Object_ID = Object_ID(N'DbKeywordCheckSetting'))
                        ALTER TABLE DbKeywordCheckSetting ADD ReminderDays INT NOT NULL DEFAULT 7");
                connection.Execute(@"
                    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE Name = N'NotifyResolved' AND Object_ID = Object_ID(N'DbKeywordCheckSetting'))
                        ALTER TABLE DbKeywordCheckSetting ADD NotifyResolved INT NOT NULL DEFAULT 1");
                return;
            }

            var cols = connection.Query("PRAGMA table_info(DbKeywordCheckSetting)")
                .Select(c => (string)((IDictionary<string, object>)c)["name"]).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!cols.Contains("ReminderDays"))
            {
                connection.Execute("ALTER TABLE DbKeywordCheckSetting ADD COLUMN ReminderDays INTEGER NOT NULL DEFAULT 7");
            }
            if (!cols.Contains("NotifyResolved"))
            {
                connection.Execute("ALTER TABLE DbKeywordCheckSetting ADD COLUMN NotifyResolved INTEGER NOT NULL DEFAULT 1");
            }
        }

        /// <summary>
        /// Adds BuiltinAttackEnabled to the setting row and creates the override table, keyed by
        /// rule id, that both SaveAttackSettings and SaveWebRuleOverrides write.
        /// </summary>
        private void EnsureAttackSettings(IDbConnection connection)
        {
            if (_databaseType == "MSSQL")
            {
                connection.Execute(@"
                    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE Name = N'BuiltinAttackEnabled' AND Object_ID = Object_ID(N'DbKeywordCheckSetting'))
                        ALTER TABLE DbKeywordCheckSetting ADD BuiltinAttackEnabled INT NOT NULL DEFAULT 1");
                connection.Execute(@"
                    IF OBJECT_ID(N'DbKeywordAttackRuleSetting', N'U') IS NULL
                        CREATE TABLE DbKeywordAttackRuleSetting (
                            RuleId NVARCHAR(30) PRIMARY KEY,
                            IsEnabled INT NOT NULL,
                            UpdatedAt DATETIME NULL)");
                return;
            }

            var cols = connection.Query("PRAGMA table_info(DbKeywordCheckSetting)")
                .Select(c => (string)((IDictionary<string, object>)c)["name"]).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!cols.Contains("BuiltinAttackEnabled"))
            {
                connection.Execute("ALTER TABLE DbKeywordCheckSetting ADD COLUMN BuiltinAttackEnabled INTEGER NOT NULL DEFAULT 1");
            }
            // CREATE TABLE IF NOT EXISTS is harmless to repeat, so it runs on every call without a
            // prior check.
            connection.Execute(@"CREATE TABLE IF NOT EXISTS DbKeywordAttackRuleSetting (
                        RuleId TEXT PRIMARY KEY,
                        IsEnabled INTEGER NOT NULL,
                        UpdatedAt DATETIME NULL)");
        }

        /// <summary>
        /// Returns the stored per-rule overrides as trimmed, case-insensitive ids mapped to enabled
        /// flags; a rule with no entry is understood to be at its default. The schema check runs
        /// first so the query does not fail on an older database, but it needs
        /// DbKeywordCheckSetting to exist already.
        /// </summary>
        public Dictionary<string, bool> GetAttackRuleOverrides()
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                EnsureAttackSettings(connection);
                // Blank ids are dropped, and ids that differ only by case or surrounding spaces
                // collapse to one key holding the first row's value, e.g. " XSS-1" and "xss-1"
                // become a single "XSS-1".
                return connection.Query<AttackRuleSettingRow>(
                        "SELECT RuleId, IsEnabled FROM DbKeywordAttackRuleSetting")
                    .Where(r => !string.IsNullOrWhiteSpace(r.RuleId))
                    .GroupBy(r => r.RuleId.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().IsEnabled, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Saves the built-in attack master switch plus per-rule choices. Only choices that differ
        /// from a rule's default are stored: each id's row is deleted, then reinserted only when
        /// the new value differs from the default. Example: a rule defaulting to true set to false
        /// gets a row with 0; setting it back to true deletes the row and inserts nothing.
        /// </summary>
        public void SaveAttackSettings(bool builtinEnabled, IReadOnlyDictionary<string, bool> ruleEnabled)
        {
            DbKeywordCheckSetting oldSetting = null;
            Dictionary<string, bool> oldOverrides = null;
            // Both old values are read before any write so the audit shows the state before this
            // save; a failure leaves them null.
            try { oldSetting = GetSetting(); oldOverrides = GetAttackRuleOverrides(); } catch { /* 取不到就不影響實際儲存 */ }
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // Both schema checks run again so the UPDATE below finds BuiltinAttackEnabled even
                // if EnsureTablesExists has not run since an upgrade.
                EnsureAlertColumns(connection);
                EnsureAttackSettings(connection);

                string checkSql = "SELECT COUNT(*) FROM DbKeywordCheckSetting WHERE Id = 1";
                // The UPDATE targets Id 1 only, so a missing row is first created from the setting
                // class defaults; otherwise the switch would change nothing.
                if (connection.ExecuteScalar<int>(checkSql) == 0)
                {
                    var defaults = new DbKeywordCheckSetting();
                    const string insertSql = @"INSERT INTO DbKeywordCheckSetting (Id, CheckPeriodMinutes, ScanWindowStart, ScanWindowEnd, MaxRowsPerTable, BigTableMode, TableDelaySeconds, UpdatedAt)
                      VALUES (1, @CheckPeriodMinutes, @ScanWindowStart, @ScanWindowEnd, @MaxRowsPerTable, @BigTableMode, @TableDelaySeconds, @UpdatedAt)";
                    connection.Execute(insertSql, new
                    {
                        defaults.CheckPeriodMinutes,
                        defaults.ScanWindowStart,
                        defaults.ScanWindowEnd,
                        defaults.MaxRowsPerTable,
                        defaults.BigTableMode,
                        defaults.TableDelaySeconds,
                        UpdatedAt = DateTime.Now
                    });
                }

                const string updateSql = "UPDATE DbKeywordCheckSetting SET BuiltinAttackEnabled = @Enabled, UpdatedAt = @UpdatedAt WHERE Id = 1";
                // The master switch and all override rows commit together; if anything throws
                // before Commit, disposing the transaction discards every change in it.
                using (var tx = connection.BeginTransaction())
                {
                    connection.Execute(updateSql, new { Enabled = builtinEnabled ? 1 : 0, UpdatedAt = DateTime.Now }, tx);
                    foreach (var kv in ruleEnabled ?? new Dictionary<string, bool>())
                    {
                        // Null or blank keys are skipped and surrounding spaces removed, matching
                        // how GetAttackRuleOverrides keys its result.
                        string ruleId = (kv.Key ?? "").Trim();
                        if (ruleId.Length == 0)
                        {
                            continue;
                        }

                        connection.Execute("DELETE FROM DbKeywordAttackRuleSetting WHERE RuleId = @RuleId", new { RuleId = ruleId }, tx);
                        // An id unknown to BuiltinAttackRules is treated as enabled by default, so
                        // storing true for it leaves no row and storing false writes 0.
                        bool defaultEnabled = BuiltinAttackRules.FindById(ruleId)?.DefaultEnabled ?? true;
                        if (kv.Value != defaultEnabled)
                        {
                            connection.Execute(
                                "INSERT INTO DbKeywordAttackRuleSetting (RuleId, IsEnabled, UpdatedAt) VALUES (@RuleId, @IsEnabled, @UpdatedAt)",
                                new { RuleId = ruleId, IsEnabled = kv.Value ? 1 : 0, UpdatedAt = DateTime.Now }, tx);
                        }
                    }
                    tx.Commit();
                }

                // Audit entries are written after the commit, so a failed save logs nothing.
                ActionLogger.WriteConfigChange("DbKeyword.BuiltinAttackEnabled",
                    oldSetting?.BuiltinAttackEnabled.ToString(), builtinEnabled.ToString());
                foreach (var kv in ruleEnabled ?? new Dictionary<string, bool>())
                {
                    bool defaultEnabled = BuiltinAttackRules.FindById(kv.Key)?.DefaultEnabled ?? true;
                    // The old value is the stored override when there was one, else the rule's
                    // default, mirroring how a missing row is interpreted.
                    bool oldEnabled = oldOverrides != null && oldOverrides.TryGetValue(kv.Key, out var o) ? o : defaultEnabled;
                    ActionLogger.WriteConfigChange("DbKeyword.AttackRule." + kv.Key, oldEnabled.ToString(), kv.Value.ToString());
                }
            }
        }

        /// <summary>
        /// Uses the built-in web rule catalogue.
        /// </summary>
        public void SaveWebRuleOverrides(IReadOnlyDictionary<string, bool> ruleEnabled)
        {
            SaveWebRuleOverrides(ruleEnabled, null);
        }

        /// <summary>
        /// Stores overrides for web-domain rules in the same table as the attack overrides, using
        /// the same keep-only-non-default scheme. Ids are resolved against the catalogue, so rows
        /// are keyed by the catalogue's own Id spelling, not the caller's.
        /// </summary>
        public void SaveWebRuleOverrides(IReadOnlyDictionary<string, bool> ruleEnabled, IReadOnlyList<AttackRule> catalogRules)
        {
            var catalog = catalogRules ?? BuiltinWebRules.All;
            Dictionary<string, bool> oldOverrides = null;
            try { oldOverrides = GetAttackRuleOverrides(); } catch { /* 取不到就不影響實際儲存 */ }
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // Creates only the override table; unlike SaveAttackSettings it never touches
                // DbKeywordCheckSetting.
                connection.Execute(_databaseType == "MSSQL" ? @"IF OBJECT_ID(N'DbKeywordAttackRuleSetting', N'U') IS NULL
                        CREATE TABLE DbKeywordAttackRuleSetting (RuleId NVARCHAR(30) PRIMARY KEY, IsEnabled INT NOT NULL, UpdatedAt DATETIME NULL)"
                    : @"CREATE TABLE IF NOT EXISTS DbKeywordAttackRuleSetting (RuleId TEXT PRIMARY KEY, IsEnabled INTEGER NOT NULL, UpdatedAt DATETIME NULL)");
                using (var tx = connection.BeginTransaction())
                {
                    foreach (var kv in ruleEnabled ?? new Dictionary<string, bool>())
                    {
                        var rule = FindWebRule(kv.Key, catalog);
                        // Ids not found in the catalogue, or found but outside the web domain, are
                        // skipped silently here and in the audit loop below.
                        if (rule == null) continue;
                        connection.Execute("DELETE FROM DbKeywordAttackRuleSetting WHERE RuleId = @RuleId", new { RuleId = rule.Id }, tx);
                        // Example: a rule whose DefaultEnabled is false, saved as false, ends with
                        // no row, and GetAttackRuleOverrides then omits it.
                        if (kv.Value != rule.DefaultEnabled)
                        {
                            connection.Execute("INSERT INTO DbKeywordAttackRuleSetting (RuleId, IsEnabled, UpdatedAt) VALUES (@RuleId, @IsEnabled, @UpdatedAt)",
                                new { RuleId = rule.Id, IsEnabled = kv.Value ? 1 : 0, UpdatedAt = DateTime.Now }, tx);
                        }
                    }
                    tx.Commit();
                }
                foreach (var kv in ruleEnabled ?? new Dictionary<string, bool>())
                {
                    var rule = FindWebRule(kv.Key, catalog);
                    if (rule == null) continue;
                    // The stored override is looked up under the catalogue id; without one the
                    // rule's default is taken as the old value.
                    bool oldEnabled = oldOverrides != null && oldOverrides.TryGetValue(rule.Id, out var o) ? o : rule.DefaultEnabled;
                    ActionLogger.WriteConfigChange("WebLog.Rule." + rule.Id, oldEnabled.ToString(), kv.Value.ToString());
                }
            }
        }

        public void UpdateAlertSetting(int reminderDays, bool notifyResolved)
        {
            // Clamps to 0..90 before saving and logging, so -5 is stored as 0 and 120 as 90.
            reminderDays = Math.Min(Math.Max(reminderDays, 0), 90);
            DbKeywordCheckSetting oldSetting = null;
            try { oldSetting = GetSetting(); } catch { /* 取不到就不影響實際儲存 */ }
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // Adds the two alert columns if missing so the UPDATE below cannot fail on an
                // older table.
                EnsureAlertColumns(connection);

                string checkSql = "SELECT COUNT(*) FROM DbKeywordCheckSetting WHERE Id = 1";
                // Creates row Id 1 from the class defaults when missing, as SaveAttackSettings
                // does, so the UPDATE always has a row to change.
                if (connection.ExecuteScalar<int>(checkSql) == 0)
                {
                    var s = new DbKeywordCheckSetting();
                    connection.Execute(@"INSERT INTO DbKeywordCheckSetting (Id, CheckPeriodMinutes, ScanWindowStart, ScanWindowEnd, MaxRowsPerTable, BigTableMode, TableDelaySeconds, UpdatedAt)
                      VALUES (1, @CheckPeriodMinutes, @ScanWindowStart, @ScanWindowEnd, @MaxRowsPerTable, @BigTableMode, @TableDelaySeconds, @UpdatedAt)",
                        new
                        {
                            s.CheckPeriodMinutes,
                            s.ScanWindowStart,
                            s.ScanWindowEnd,
                            s.MaxRowsPerTable,
                            s.BigTableMode,
                            s.TableDelaySeconds,
                            UpdatedAt = DateTime.Now
                        });
                }

                const string updateSql = "UPDATE DbKeywordCheckSetting SET ReminderDays = @ReminderDays, NotifyResolved = @NotifyResolved, UpdatedAt = @UpdatedAt WHERE Id = 1";
                // The flag is stored as 1 or 0 to fit the INT or INTEGER column.
                connection.Execute(updateSql, new { ReminderDays = reminderDays, NotifyResolved = notifyResolved ? 1 : 0, UpdatedAt = DateTime.Now });
                ActionLogger.WriteConfigChange("DbKeyword.ReminderDays",
                    oldSetting?.ReminderDays.ToString(), reminderDays.ToString());
                ActionLogger.WriteConfigChange("DbKeyword.NotifyResolved",
                    oldSetting?.NotifyResolved.ToString(), notifyResolved.ToString());
            }
        }

        // ================ 目標資料庫操作 ================

        public List<DbKeywordCheckTarget> GetTargets(bool enabledOnly = false)
        {
            // Returns targets ordered by TargetId with passwords already decrypted, so callers and
            // the audit code in this class handle plaintext.
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                string sql = "SELECT * FROM DbKeywordCheckTarget" + (enabledOnly ? " WHERE IsEnabled = 1" : "") + " ORDER BY TargetId";
                var list = connection.Query<DbKeywordCheckTarget>(sql).ToList();
                // 將密碼解密
                foreach (var t in list)
                {
                    // DecryptStored turns null or empty into "" and returns the stored text
                    // unchanged when decryption throws.
                    t.TargetPassword = DecryptStored(t.TargetPassword);
                }
                return list;
            }
        }

        /// <summary>
        /// TargetId above zero means UPDATE of that row; zero or below means INSERT with a
        /// generated id. A positive id that matches no row updates nothing and inserts nothing.
        /// </summary>
        public void UpsertTarget(DbKeywordCheckTarget target)
        {
            DbKeywordCheckTarget before = null;
            try
            {
                if (target.TargetId > 0)
                {
                    // Fetched through GetTargets, so the old password is already decrypted and
                    // compares directly with the plaintext in target.
                    before = GetTargets().FirstOrDefault(t => t.TargetId == target.TargetId);
                }
            }
            catch { /* 稽核用的舊值取不到就不阻擋實際儲存 */ }
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // Empty passwords are stored as "" rather than encrypted; the key and IV passed
                // here must stay identical to those in DecryptStored or stored passwords can no
                // longer be read back.
                string encryptedPw = string.IsNullOrEmpty(target.TargetPassword) ? "" : Utility.AES_Encrypt(target.TargetPassword, "<AES_KEY>", "<AES_IV>");
                if (target.TargetId > 0)
                {
                    string sql = @"UPDATE DbKeywordCheckTarget SET DbType = @DbType, TargetServer = @TargetServer, TargetDatabase = @TargetDatabase,
                          TargetUser = @TargetUser, TargetPassword = @TargetPassword, ExcludeTables = @ExcludeTables, IsEnabled = @IsEnabled
                      WHERE TargetId = @TargetId";
                    connection.Execute(sql, new
                    {
                        target.TargetId,
                        DbType = target.DbType ?? "MSSQL",
                        TargetServer = target.TargetServer ?? "",
                        TargetDatabase = target.TargetDatabase ?? "",
                        TargetUser = target.TargetUser ?? "",
                        TargetPassword = encryptedPw,
                        ExcludeTables = target.ExcludeTables ?? "",
                        IsEnabled = target.IsEnabled ? 1 : 0
                    });
                }
                else
                {
                    string sql = @"INSERT INTO DbKeywordCheckTarget (DbType, TargetServer, TargetDatabase, TargetUser, TargetPassword, ExcludeTables, IsEnabled)
                      VALUES (@DbType, @TargetServer, @TargetDatabase, @TargetUser, @TargetPassword, @ExcludeTables, @IsEnabled)";
                    connection.Execute(sql, new
                    {
                        DbType = target.DbType ?? "MSSQL",
                        TargetServer = target.TargetServer ?? "",
                        TargetDatabase = target.TargetDatabase ?? "",
                        TargetUser = target.TargetUser ?? "",
                        TargetPassword = encryptedPw,
                        ExcludeTables = target.ExcludeTables ?? "",
                        IsEnabled = target.IsEnabled ? 1 : 0
                    });
                }
                // 稽核摘要不含明文密碼（只標記「是否變更」），也不記錄加密後的密碼
                string tgtKey = target.TargetId > 0 ? $"DbKeywordTarget#{target.TargetId}" : "DbKeywordTarget(new)";
                // The key names the row id for updates and a fixed "(new)" label for inserts,
                // since the generated id is not read back.
                ActionLogger.WriteConfigChange(tgtKey,
                    before == null ? "" : DescribeTarget(before), DescribeTarget(target));
                // Compares plaintext old and new passwords; for a new target the old side is "",
                // so any non-empty password logs "changed" and an empty one logs nothing.
                if ((before?.TargetPassword ?? "") != (target.TargetPassword ?? ""))
                {
                    ActionLogger.WriteConfigChange(tgtKey + ".Password",
                        before == null ? "" : "（原密碼）", string.IsNullOrEmpty(target.TargetPassword) ? "已清除" : "已變更");
                }
            }
        }

        /// <summary>
        /// Summarises every field except the password, so audit text never carries it in either
        /// form.
        /// </summary>
        private static string DescribeTarget(DbKeywordCheckTarget t)
            => $"{t.DbType} {t.TargetServer}/{t.TargetDatabase} 帳號={t.TargetUser} 排除表={t.ExcludeTables} 啟用={t.IsEnabled}";

        /// <summary>
        /// Appends the prefilter only when it is non-empty, keeping summaries short for keyword
        /// rules.
        /// </summary>
        private static string DescribeRule(DbKeywordCheckRule r)
            => $"{r.RuleName}（{r.RuleType}/{r.Category}，來源={r.Source}，啟用={r.IsEnabled}）Pattern={r.Pattern}"
               + (string.IsNullOrEmpty(r.SqlPrefilter) ? "" : " Prefilter=" + r.SqlPrefilter);

        /// <summary>
        /// Logs the deletion only when a row was actually removed; if the old target could not be
        /// read, a fixed placeholder is logged in place of its description.
        /// </summary>
        public void DeleteTarget(int targetId)
        {
            DbKeywordCheckTarget removed = null;
            try { removed = GetTargets().FirstOrDefault(t => t.TargetId == targetId); } catch { /* 稽核用的舊值取不到就不阻擋實際刪除 */ }
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                string sql = "DELETE FROM DbKeywordCheckTarget WHERE TargetId = @TargetId";
                if (connection.Execute(sql, new { TargetId = targetId }) > 0)
                {
                    ActionLogger.WriteConfigChange($"DbKeywordTarget#{targetId}", removed == null ? "（已存在）" : DescribeTarget(removed), "", "刪除檢查目標");
                }
            }
        }

        // ================ 規則操作 ================

        public List<DbKeywordCheckRule> GetRules(bool enabledOnly = false)
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // enabledOnly keeps IsEnabled = 1 rows; ordering by RuleId keeps the list in
                // creation order.
                string sql = "SELECT * FROM DbKeywordCheckRule" + (enabledOnly ? " WHERE IsEnabled = 1" : "") + " ORDER BY RuleId";
                return connection.Query<DbKeywordCheckRule>(sql).ToList();
            }
        }

        /// <summary>
        /// Same id convention as UpsertTarget: RuleId above zero updates, otherwise inserts. Null
        /// fields are stored as "" or as the defaults Keyword, Tamper and Local.
        /// </summary>
        public void UpsertRule(DbKeywordCheckRule rule)
        {
            DbKeywordCheckRule before = null;
            try
            {
                if (rule.RuleId > 0)
                {
                    before = GetRules().FirstOrDefault(r => r.RuleId == rule.RuleId);
                }
            }
            catch { /* 稽核用的舊值取不到就不阻擋實際儲存 */ }
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                if (rule.RuleId > 0)
                {
                    string sql = @"UPDATE DbKeywordCheckRule SET RuleName = @RuleName, RuleType = @RuleType, Category = @Category,
                          Pattern = @Pattern, SqlPrefilter = @SqlPrefilter, Source = @Source, IsEnabled = @IsEnabled, UpdatedAt = @UpdatedAt
                      WHERE RuleId = @RuleId";
                    connection.Execute(sql, new {
                        rule.RuleId,
                        RuleName = rule.RuleName ?? "",
                        RuleType = rule.RuleType ?? "Keyword",
                        Category = rule.Category ?? "Tamper",
                        Pattern = rule.Pattern ?? "",
                        SqlPrefilter = rule.SqlPrefilter ?? "",
                        Source = rule.Source ?? "Local",
                        IsEnabled = rule.IsEnabled ? 1 : 0,
                        UpdatedAt = DateTime.Now
                    });
                }
                else
                {
                    string sql = @"INSERT INTO DbKeywordCheckRule (RuleName, RuleType, Category, Pattern, SqlPrefilter, Source, IsEnabled, UpdatedAt)
                      VALUES (@RuleName, @RuleType, @Category, @Pattern, @SqlPrefilter, @Source, @IsEnabled, @UpdatedAt)";
                    connection.Execute(sql, new {
                        RuleName = rule.RuleName ?? "",
                        RuleType = rule.RuleType ?? "Keyword",
                        Category = rule.Category ?? "Tamper",
                        Pattern = rule.Pattern ?? "",
                        SqlPrefilter = rule.SqlPrefilter ?? "",
                        Source = rule.Source ?? "Local",
                        IsEnabled = rule.IsEnabled ? 1 : 0,
                        UpdatedAt = DateTime.Now
                    });
                }
                // The audit describes the rule object as passed, so a field left null is logged
                // empty even though its default was stored.
                ActionLogger.WriteConfigChange(rule.RuleId > 0 ? $"DbKeywordRule#{rule.RuleId}" : "DbKeywordRule(new)",
                    before == null ? "" : DescribeRule(before), DescribeRule(rule));
            }
        }

        /// <summary>
        /// Logs only when a row was deleted, with a fixed placeholder when the old rule could not
        /// be read.
        /// </summary>
        public void DeleteRule(int ruleId)
        {
            DbKeywordCheckRule removed = null;
            try { removed = GetRules().FirstOrDefault(r => r.RuleId == ruleId); } catch { /* 稽核用的舊值取不到就不阻擋實際刪除 */ }
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                string sql = "DELETE FROM DbKeywordCheckRule WHERE RuleId = @RuleId";
                if (connection.Execute(sql, new { RuleId = ruleId }) > 0)
                {
                    ActionLogger.WriteConfigChange($"DbKeywordRule#{ruleId}", removed == null ? "（已存在）" : DescribeRule(removed), "", "刪除檢查規則");
                }
            }
        }

        /// <summary>
        /// A missing RunServices row reads as null and gives false, so the checker counts as off
        /// until a row says otherwise.
        /// </summary>
        public bool IsCheckerEnabled()
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                string sql = "SELECT isEnabled FROM RunServices WHERE ServiceName = @ServiceName";
                bool? s = connection.QueryFirstOrDefault<bool?>(sql, new { ServiceName = CheckerServiceName });
                return s != null && Convert.ToBoolean(s);
            }
        }

        /// <summary>
        /// Tries an UPDATE first and inserts only when no row matched, which keeps one row per
        /// service after the first call.
        /// </summary>
        public void SetCheckerEnabled(bool enabled)
        {
            bool? oldV = null;
            // A failed read leaves the old value null, which the audit below records as "".
            try { oldV = IsCheckerEnabled(); } catch { /* 舊值取不到就不影響實際切換 */ }
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                string sql = "UPDATE RunServices SET isEnabled = @Enabled WHERE ServiceName = @ServiceName";
                int rows = connection.Execute(sql, new { Enabled = enabled ? 1 : 0, ServiceName = CheckerServiceName });
                if (rows == 0)
                {
                    string insSql = "INSERT INTO RunServices (ServiceName, isEnabled) VALUES (@ServiceName, @Enabled)";
                    connection.Execute(insSql, new { ServiceName = CheckerServiceName, Enabled = enabled ? 1 : 0 });
                }
                ActionLogger.WriteConfigChange("RunServices.DbKeywordChecker", oldV?.ToString() ?? "", enabled.ToString());
            }
        }

        /// <summary>
        /// 將中央下達的執行週期與掃描時段寫到本機設定。
        /// </summary>
        public void ApplyCentralPolicy(int periodMinutes, string windowStart, string windowEnd)
        {
            // Read-modify-write keeps MaxRowsPerTable, BigTableMode and TableDelaySeconds as
            // stored; with no row yet, the class defaults are saved along with the new period and
            // window.
            var setting = GetSetting();
            setting.CheckPeriodMinutes = periodMinutes;
            setting.ScanWindowStart = windowStart ?? "";
            setting.ScanWindowEnd = windowEnd ?? "";
            // Goes through UpsertSetting so the change is audited like a local edit; no range
            // check is applied to periodMinutes.
            UpsertSetting(setting);
        }

        /// <summary>
        /// 以中央清單整批置換已下載快取的規則（僅動 Source='Central'，不動 Local 規則）：
        /// 中央撤回的規則也會在此被移除。central 為 null 時清空全部中央快取。
        /// </summary>
        public void ReplaceCentralRules(IEnumerable<DbKeywordCheckRule> centralRules)
        {
            // Materialised once so the same rules feed the inserts, the count and the audit text;
            // null becomes an empty list, which deletes every central rule.
            var list = centralRules?.ToList() ?? new List<DbKeywordCheckRule>();
            int oldCount = 0;
            // Counts central rules before replacement only for the audit's old value; 0 is logged
            // if the read fails.
            try { oldCount = GetRules().Count(r => r.Source == "Central"); } catch { /* 舊值取不到就不阻擋置換 */ }
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                using (var tx = connection.BeginTransaction())
                {
                    try
                    {
                        // Delete and reinsert share one transaction, so a failure part-way leaves
                        // the previous central rules in place; Local rows are never matched.
                        connection.Execute("DELETE FROM DbKeywordCheckRule WHERE Source = 'Central'", null, tx);
                        foreach (var r in list)
                        {
                            // Source is written as the literal 'Central' whatever the incoming
                            // rule's Source says, so the next replacement will delete these rows
                            // again.
                            string sql = @"INSERT INTO DbKeywordCheckRule (RuleName, RuleType, Category, Pattern, SqlPrefilter, Source, IsEnabled, UpdatedAt)
                          VALUES (@RuleName, @RuleType, @Category, @Pattern, @SqlPrefilter, 'Central', @IsEnabled, @UpdatedAt)";
                            connection.Execute(sql, new
                            {
                                RuleName = r.RuleName ?? "",
                                RuleType = r.RuleType ?? "Keyword",
                                Category = r.Category ?? "Tamper",
                                Pattern = r.Pattern ?? "",
                                SqlPrefilter = r.SqlPrefilter ?? "",
                                IsEnabled = r.IsEnabled ? 1 : 0,
                                UpdatedAt = DateTime.Now
                            }, tx);
                        }
                        tx.Commit();
                    }
                    catch
                    {
                        // Rolls back and rethrows, so no audit entry is written for a failed
                        // replacement.
                        tx.Rollback();
                        throw;
                    }
                    // Lists at most 20 rule names joined by "；"; with 25 rules the first 20 names
                    // are followed by a note giving the total of 25.
                    string detail = string.Join("；", list.Take(20).Select(r => r.RuleName)) + (list.Count > 20 ? $"…（共 {list.Count} 條）" : "");
                    ActionLogger.WriteConfigChange("DbKeywordRule(Central)", $"{oldCount} 條", $"{list.Count} 條", "中央規則整批置換：" + detail);
                }
            }
        }

        /// <summary>
        /// Stored passwords are AES-encrypted; a value that cannot be decrypted
        /// is returned as stored.
        /// </summary>
        private static string DecryptStored(string storedValue)
        {
            // Null and empty both map to "", so GetTargets never hands out a null password.
            if (string.IsNullOrEmpty(storedValue))
            {
                return "";
            }

            try
            {
                return Utility.AES_Decrypt(storedValue, "<AES_KEY>", "<AES_IV>");
            }
            catch
            {
                return storedValue;
            }
        }

        /// <summary>
        /// Returns the first catalogue rule in a web domain whose Id equals the trimmed id ignoring
        /// case, or null when none matches or id is null.
        /// </summary>
        private static AttackRule FindWebRule(string id, IReadOnlyList<AttackRule> catalog)
            => catalog.FirstOrDefault(r =>
                BuiltinWebRules.IsWebDomain(r.Domain) &&
                string.Equals(r.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
