/*
 * Stores and reads the state of a web-log security check in a set of WebLog tables, on either
 * SQLite or MSSQL as chosen by a database type string. Each public method opens its own connection
 * through Open, runs Dapper SQL, and maps private row classes onto the public record types.
 * EnsureTables has to run before the others, because it creates the tables and also adds the
 * Requests, NotFound, ServerErrors and NotifiedHitCount columns that SaveRound, GetRuns and
 * GetOpenFindings use. SaveRound writes one whole scan round in a single transaction. Other
 * methods then move rows between states: findings go from Open to Resolved and are purged,
 * integrity alerts go from Unconfirmed to Confirmed, and notification marks are set on both.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using Dapper;
using EvnoRio.DataAccess;
using EvnoRio.WebLog;

namespace EvnoRio.Repositories
{
    /// <summary>
    /// 網站日誌安全檢查 資料存取層（WebLog* 表）。
    /// 包辦設定 / 掃描時窗 / 原始碼狀態 / 偵測結果 / 檢查執行紀錄 / 完整性事件 的讀寫。
    /// SQLite 與 MSSQL 方言並存：SQL 以 @參數 對等表達，少數方言（自增鍵、查回剛寫入的 ID）分支處理。
    /// 連線一律走 Utility（DatabaseType / ConnectionString）＋ DatabaseFactory。
    /// </summary>
    public class WebLogRepository : IWebLogStore
    {
        /// <summary>
        /// Supplies connections. Every call to Open takes a fresh connection from it, and each
        /// public method disposes that connection when it returns, so no connection or transaction
        /// is shared between calls.
        /// </summary>
        private readonly IDatabaseProvider _dbProvider;
        /// <summary>
        /// Only the exact, case-sensitive string "MSSQL" selects the MSSQL dialect. Any other
        /// value, including "SQLite" or "mssql", takes the SQLite branches of every dialect switch
        /// below.
        /// </summary>
        private readonly string _databaseType;

        /// <summary>必備依賴外部提供（DI）。databaseType 為 "SQLite" 或 "MSSQL"。</summary>
        public WebLogRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            // Both dependencies are checked here, so a missing one fails at construction and not
            // at the first query.
            _dbProvider = dbProvider ?? throw new ArgumentNullException(nameof(dbProvider));
            _databaseType = databaseType ?? throw new ArgumentNullException(nameof(databaseType));
        }

        /// <summary>無參數建構式：取自 Utility（DatabaseType / ConnectionString）。</summary>
        public WebLogRepository()
        {
            // Reads both settings from Utility. A null or empty type or connection string throws
            // before any provider is built.
            _databaseType = Utility.DatabaseType;
            var connectionString = Utility.ConnectionString;
            if (string.IsNullOrEmpty(_databaseType) || string.IsNullOrEmpty(connectionString))
            {
                throw new InvalidOperationException("無法取得資料庫連線資訊（DatabaseType／ConnectionString）");
            }
            // The provider is built from the same type string that IsMssql tests, so the SQL
            // dialect and the connection kind always agree for this instance.
            _dbProvider = DatabaseFactory.CreateDatabaseProvider(_databaseType, connectionString);
        }

        /// <summary>
        /// Used by every dialect branch: the DDL guards, the ADD versus ADD COLUMN syntax, and the
        /// query that returns the new identity value.
        /// </summary>
        private bool IsMssql => _databaseType == "MSSQL";

        /// <summary>
        /// Returns a connection that is already open, which BeginTransaction needs. The caller owns
        /// the connection and must dispose it.
        /// </summary>
        private IDbConnection Open()
        {
            var connection = _dbProvider.GetConnection();
            connection.Open();
            return connection;
        }

        // ============================================================
        // Schema
        // ============================================================

        /// <summary>EnsureTables：冪等。新表 + 新表內的索引 + 為舊庫補新欄位。</summary>
        public void EnsureTables()
        {
            // The order matters: tables first, then indexes on them, then columns added to tables
            // that already exist. Every step can be repeated, so calling this on each start-up
            // leaves an existing database unchanged.
            using (var c = Open())
            {
                // The MSSQL DDL has no IF NOT EXISTS, so it is wrapped in an OBJECT_ID check for a
                // user table ('U') of that name. The SQLite DDL carries its own IF NOT EXISTS and
                // runs as it is.
                foreach (var (name, mssqlDdl, sqliteDdl) in TableDefinitions())
                {
                    if (IsMssql)
                    {
                        c.Execute($"IF OBJECT_ID(N'{name}', N'U') IS NULL {mssqlDdl}");
                    }
                    else
                    {
                        c.Execute(sqliteDdl);
                    }
                }

                // 索引（SQLite 用 IF NOT EXISTS；MSSQL 用 sys.indexes 判斷）
                var indexes = new[]
                {
                    ("IX_WebLogFileState_SiteKey", "WebLogFileState", "SiteKey"),
                    ("IX_WebAccessLog_CreateDate", "WebAccessLog", "CreateDate"),
                    ("IX_WebLogCheckRun_StartTime", "WebLogCheckRun", "StartTime"),
                    ("IX_WebAccessFinding_Status", "WebAccessFinding", "Status"),
                };
                // On MSSQL the guard looks up the index name in sys.indexes without checking the
                // table, so the names in this list must be unique across the database.
                foreach (var (name, table, column) in indexes)
                {
                    var ddl = IsMssql
                        ? $"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'{name}') CREATE INDEX {name} ON {table} ({column})"
                        : $"CREATE INDEX IF NOT EXISTS {name} ON {table} ({column})";
                    // Each index covers one column used in a filter or an ordering elsewhere, for
                    // example Status in GetOpenFindings and StartTime in GetRuns.
                    c.Execute(ddl);
                }

                // 漸進式遷移：舊庫補新欄位（已存在則略過）
                AddColumnIfMissing(c, "WebAccessFinding", "NotifiedHitCount", IsMssql ? "BIGINT NULL DEFAULT 0" : "INTEGER DEFAULT 0");
                // The three WebLogCheckRun counters are nullable with no default, so runs saved
                // before they existed keep NULL in them. NotifiedHitCount was added just above,
                // and on MSSQL a nullable column added with a default leaves existing rows NULL;
                // GetOpenFindings uses COALESCE for this reason.
                foreach (var col in new[] { "Requests", "NotFound", "ServerErrors" })
                {
                    AddColumnIfMissing(c, "WebLogCheckRun", col, IsMssql ? "BIGINT NULL" : "INTEGER NULL");
                }
            }
        }

        /// <summary>
        /// Checks whether a column exists, using the dialect's catalog, and adds it only when it is
        /// absent. For example, table WebLogCheckRun, column Requests and type "INTEGER NULL" give
        /// "ALTER TABLE WebLogCheckRun ADD COLUMN Requests INTEGER NULL" on SQLite.
        /// </summary>
        private void AddColumnIfMissing(IDbConnection connection, string table, string column, string type)
        {
            bool exists;
            if (IsMssql)
            {
                // COL_LENGTH returns NULL when the table or the column does not exist, so the CASE
                // gives 1 only for a column that is present.
                exists = connection.ExecuteScalar<int>(
                    "SELECT CASE WHEN COL_LENGTH(@table, @column) IS NULL THEN 0 ELSE 1 END",
                    new { table, column }) == 1;
            }
            else
            {
                exists = connection.ExecuteScalar<long>(
                    $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name = @column",
                    new { column }) > 0;
            }
            if (!exists)
            {
                // MSSQL takes "ADD name type". SQLite takes "ADD COLUMN name type", so the keyword
                // is inserted only on the SQLite branch.
                connection.Execute($"ALTER TABLE {table} ADD {(IsMssql ? "" : "COLUMN ")}{column} {type}");
            }
        }

        /// <summary>
        /// Yields a (table name, MSSQL DDL, SQLite DDL) triple for each table; only the MSSQL guard
        /// uses the name. The two DDLs define the same columns. The NVARCHAR widths match the Clip
        /// limits used when writing: 200 for names, 64 for ClientIp, 260 for FileName, 400 for
        /// Sample and 1000 for Samples, Detail and Message.
        /// </summary>
        private static IEnumerable<(string Name, string Mssql, string Sqlite)> TableDefinitions()
        {
            // A settings table holding one row. Id has no identity, and the code reads and writes
            // only Id = 1. Flags are stored as integer 0/1.
            yield return ("WebLogSetting",
                "CREATE TABLE WebLogSetting (\r\n" +
                "                    Id INT PRIMARY KEY,\r\n" +
                "                    Enabled INT DEFAULT 0, IntegrityEnabled INT DEFAULT 1, AttackEnabled INT DEFAULT 1,\r\n" +
                "                    SiteKey NVARCHAR(300), SiteId BIGINT DEFAULT 0, SiteName NVARCHAR(200), SiteDirectory NVARCHAR(500), ManualDirectory NVARCHAR(500),\r\n" +
                "                    IntervalMinutes INT DEFAULT 5, PerformanceLevel NVARCHAR(20), RetentionDays INT DEFAULT 30,\r\n" +
                "                    Whitelist NVARCHAR(MAX), PathExclusions NVARCHAR(MAX), UseForwardedFor INT DEFAULT 0,\r\n" +
                "                    NotifyMail INT DEFAULT 1, ReminderDays INT DEFAULT 7, UpdatedAt DATETIME NULL, UpdatedBy NVARCHAR(200))",
                "CREATE TABLE IF NOT EXISTS WebLogSetting (\r\n" +
                "                    Id INTEGER PRIMARY KEY,\r\n" +
                "                    Enabled INTEGER DEFAULT 0, IntegrityEnabled INTEGER DEFAULT 1, AttackEnabled INTEGER DEFAULT 1,\r\n" +
                "                    SiteKey TEXT, SiteId INTEGER DEFAULT 0, SiteName TEXT, SiteDirectory TEXT, ManualDirectory TEXT,\r\n" +
                "                    IntervalMinutes INTEGER DEFAULT 5, PerformanceLevel TEXT, RetentionDays INTEGER DEFAULT 30,\r\n" +
                "                    Whitelist TEXT, PathExclusions TEXT, UseForwardedFor INTEGER DEFAULT 0,\r\n" +
                "                    NotifyMail INTEGER DEFAULT 1, ReminderDays INTEGER DEFAULT 7, UpdatedAt DATETIME NULL, UpdatedBy TEXT)");

            // The identity Id generated here is what AddScanWindow returns and what
            // DeleteScanWindow takes.
            yield return ("WebLogScanWindow",
                "CREATE TABLE WebLogScanWindow (\r\n" +
                "                    Id BIGINT IDENTITY(1,1) PRIMARY KEY, StartTime DATETIME, EndTime DATETIME, Ips NVARCHAR(1000), Note NVARCHAR(200))",
                "CREATE TABLE IF NOT EXISTS WebLogScanWindow (\r\n" +
                "                    Id INTEGER PRIMARY KEY AUTOINCREMENT, StartTime DATETIME, EndTime DATETIME, Ips TEXT, Note TEXT)");

            // One row per SiteKey, enforced by the primary key. SaveRound replaces the row by
            // deleting and re-inserting it, not by updating it.
            yield return ("WebLogSourceState",
                "CREATE TABLE WebLogSourceState (\r\n" +
                "                    SiteKey NVARCHAR(300) PRIMARY KEY, FirstSeenUtc DATETIME NULL, LastRunUtc DATETIME NULL, StaleReportedFor NVARCHAR(300) NULL)",
                "CREATE TABLE IF NOT EXISTS WebLogSourceState (\r\n" +
                "                    SiteKey TEXT PRIMARY KEY, FirstSeenUtc DATETIME NULL, LastRunUtc DATETIME NULL, StaleReportedFor TEXT NULL)");

            // Many rows per SiteKey, with RowId as a surrogate key. No constraint makes (SiteKey,
            // FileName) unique; SaveRound keeps one row per file by rewriting the whole set for a
            // site. Segments holds a JSON array.
            yield return ("WebLogFileState",
                "CREATE TABLE WebLogFileState (\r\n" +
                "                    RowId BIGINT IDENTITY(1,1) PRIMARY KEY, SiteKey NVARCHAR(300), FileName NVARCHAR(260),\r\n" +
                "                    CreationUtc DATETIME, LastWriteUtc DATETIME, LastLength BIGINT, ReadOffset BIGINT, HashedTo BIGINT,\r\n" +
                "                    Segments NVARCHAR(MAX), Fields NVARCHAR(MAX), FinalHash NVARCHAR(64) NULL, FinalLength BIGINT,\r\n" +
                "                    ArchivedUtc DATETIME NULL, LastVerifiedUtc DATETIME NULL)",
                "CREATE TABLE IF NOT EXISTS WebLogFileState (\r\n" +
                "                    RowId INTEGER PRIMARY KEY AUTOINCREMENT, SiteKey TEXT, FileName TEXT,\r\n" +
                "                    CreationUtc DATETIME, LastWriteUtc DATETIME, LastLength INTEGER, ReadOffset INTEGER, HashedTo INTEGER,\r\n" +
                "                    Segments TEXT, Fields TEXT, FinalHash TEXT NULL, FinalLength INTEGER,\r\n" +
                "                    ArchivedUtc DATETIME NULL, LastVerifiedUtc DATETIME NULL)");

            // FindingKey is the merge key that SaveRound uses to add each round's hits to an
            // existing finding.
            yield return ("WebAccessFinding",
                "CREATE TABLE WebAccessFinding (\r\n" +
                "                    FindingKey NVARCHAR(64) PRIMARY KEY, SiteKey NVARCHAR(300), SiteName NVARCHAR(200), ClientIp NVARCHAR(64),\r\n" +
                "                    Signal NVARCHAR(20), RuleId NVARCHAR(32), RuleName NVARCHAR(200), Severity NVARCHAR(10), HitCount BIGINT,\r\n" +
                "                    FirstTime DATETIME, LastTime DATETIME, Samples NVARCHAR(1000), InScanWindow INT DEFAULT 0,\r\n" +
                "                    Status NVARCHAR(20), ResolvedAt DATETIME NULL, LastNotifiedAt DATETIME NULL, NotifiedHitCount BIGINT DEFAULT 0)",
                "CREATE TABLE IF NOT EXISTS WebAccessFinding (\r\n" +
                "                    FindingKey TEXT PRIMARY KEY, SiteKey TEXT, SiteName TEXT, ClientIp TEXT,\r\n" +
                "                    Signal TEXT, RuleId TEXT, RuleName TEXT, Severity TEXT, HitCount INTEGER,\r\n" +
                "                    FirstTime DATETIME, LastTime DATETIME, Samples TEXT, InScanWindow INTEGER DEFAULT 0,\r\n" +
                "                    Status TEXT, ResolvedAt DATETIME NULL, LastNotifiedAt DATETIME NULL, NotifiedHitCount INTEGER DEFAULT 0)");

            // Append-only, one row per access-log entry per round. RunId holds the
            // WebLogCheckRun.RunId returned in the same SaveRound, but no foreign key is declared.
            yield return ("WebAccessLog",
                "CREATE TABLE WebAccessLog (\r\n" +
                "                    Id BIGINT IDENTITY(1,1) PRIMARY KEY, RunId BIGINT, SiteKey NVARCHAR(300), SiteName NVARCHAR(200), ClientIp NVARCHAR(64),\r\n" +
                "                    Signal NVARCHAR(20), RuleName NVARCHAR(200), Severity NVARCHAR(10), HitCount BIGINT,\r\n" +
                "                    FirstTime DATETIME, LastTime DATETIME, Sample NVARCHAR(400), InScanWindow INT DEFAULT 0,\r\n" +
                "                    CreateDate DATETIME, SyncStatus INT DEFAULT 0)",
                "CREATE TABLE IF NOT EXISTS WebAccessLog (\r\n" +
                "                    Id INTEGER PRIMARY KEY AUTOINCREMENT, RunId INTEGER, SiteKey TEXT, SiteName TEXT, ClientIp TEXT,\r\n" +
                "                    Signal TEXT, RuleName TEXT, Severity TEXT, HitCount INTEGER,\r\n" +
                "                    FirstTime DATETIME, LastTime DATETIME, Sample TEXT, InScanWindow INTEGER DEFAULT 0,\r\n" +
                "                    CreateDate DATETIME, SyncStatus INTEGER DEFAULT 0)");

            // Alerts start as Unconfirmed with NotifiedAt NULL. ConfirmIntegrityAlert and
            // MarkIntegrityAlertsNotified fill in the remaining columns later.
            yield return ("WebLogIntegrityAlert",
                "CREATE TABLE WebLogIntegrityAlert (\r\n" +
                "                    Id BIGINT IDENTITY(1,1) PRIMARY KEY, SiteKey NVARCHAR(300), FileName NVARCHAR(260), Kind NVARCHAR(20),\r\n" +
                "                    Detail NVARCHAR(1000), DetectedAt DATETIME, Status NVARCHAR(20), ConfirmedBy NVARCHAR(200) NULL,\r\n" +
                "                    ConfirmedAt DATETIME NULL, NotifiedAt DATETIME NULL)",
                "CREATE TABLE IF NOT EXISTS WebLogIntegrityAlert (\r\n" +
                "                    Id INTEGER PRIMARY KEY AUTOINCREMENT, SiteKey TEXT, FileName TEXT, Kind TEXT,\r\n" +
                "                    Detail TEXT, DetectedAt DATETIME, Status TEXT, ConfirmedBy TEXT NULL,\r\n" +
                "                    ConfirmedAt DATETIME NULL, NotifiedAt DATETIME NULL)");

            // The composite key (RuleId, Name) matches the "RuleId:Name" keys used by the override
            // read and save methods.
            yield return ("WebLogRuleParameter",
                "CREATE TABLE WebLogRuleParameter (\r\n" +
                "                    RuleId NVARCHAR(32) NOT NULL, Name NVARCHAR(64) NOT NULL, Value FLOAT NOT NULL, UpdatedAt DATETIME NULL,\r\n" +
                "                    CONSTRAINT PK_WebLogRuleParameter PRIMARY KEY (RuleId, Name))",
                "CREATE TABLE IF NOT EXISTS WebLogRuleParameter (\r\n" +
                "                    RuleId TEXT NOT NULL, Name TEXT NOT NULL, Value REAL NOT NULL, UpdatedAt DATETIME NULL,\r\n" +
                "                    PRIMARY KEY (RuleId, Name))");

            // Requests, NotFound and ServerErrors are absent from this DDL. On new and old
            // databases alike they come only from AddColumnIfMissing, which EnsureTables runs
            // after creating the tables.
            yield return ("WebLogCheckRun",
                "CREATE TABLE WebLogCheckRun (\r\n" +
                "                    RunId BIGINT IDENTITY(1,1) PRIMARY KEY, SiteKey NVARCHAR(300), SiteName NVARCHAR(200),\r\n" +
                "                    StartTime DATETIME, EndTime DATETIME, Lines BIGINT, BytesRead BIGINT, BytesHashed BIGINT, CpuMs BIGINT, LagSeconds BIGINT,\r\n" +
                "                    Findings INT, IntegrityAlerts INT, StopReason NVARCHAR(200), Status NVARCHAR(20), Message NVARCHAR(1000), SyncStatus INT DEFAULT 0)",
                "CREATE TABLE IF NOT EXISTS WebLogCheckRun (\r\n" +
                "                    RunId INTEGER PRIMARY KEY AUTOINCREMENT, SiteKey TEXT, SiteName TEXT,\r\n" +
                "                    StartTime DATETIME, EndTime DATETIME, Lines INTEGER, BytesRead INTEGER, BytesHashed INTEGER, CpuMs INTEGER, LagSeconds INTEGER,\r\n" +
                "                    Findings INTEGER, IntegrityAlerts INTEGER, StopReason TEXT, Status TEXT, Message TEXT, SyncStatus INTEGER DEFAULT 0)");
        }

        // ============================================================
        // 設定
        // ============================================================

        private sealed class SettingRow
        {
            /// <summary>
            /// Integer columns are read as long so that both SQLite INTEGER values and MSSQL INT
            /// values map. GetSetting turns them into bool or int.
            /// </summary>
            public long Enabled, IntegrityEnabled, AttackEnabled, SiteId, IntervalMinutes, RetentionDays, UseForwardedFor, NotifyMail, ReminderDays;
            public string SiteKey, SiteName, SiteDirectory, ManualDirectory, PerformanceLevel, Whitelist, PathExclusions, UpdatedBy;
            public DateTime? UpdatedAt;
        }

        /// <summary>GetSetting：讀單列（Id=1）；不存在則回預設值。</summary>
        public WebLogSetting GetSetting()
        {
            using (var c = Open())
            {
                var row = c.QueryFirstOrDefault<SettingRow>(
                    "SELECT Enabled, IntegrityEnabled, AttackEnabled, SiteKey, SiteId, SiteName, SiteDirectory, ManualDirectory, IntervalMinutes,\r\n" +
                    "                         PerformanceLevel, RetentionDays, Whitelist, PathExclusions, UseForwardedFor, NotifyMail, ReminderDays, UpdatedAt, UpdatedBy\r\n" +
                    "                  FROM WebLogSetting WHERE Id = 1");
                // With no Id = 1 row, the defaults are whatever a new WebLogSetting holds, not the
                // column DEFAULTs in the DDL.
                if (row == null)
                {
                    return new WebLogSetting();
                }
                // Non-zero integers become true, NULL strings become "", and a NULL or empty
                // PerformanceLevel reads as "Standard". For example, a stored row with Enabled 0
                // and PerformanceLevel NULL yields Enabled false and PerformanceLevel "Standard".
                return new WebLogSetting
                {
                    Enabled = row.Enabled != 0,
                    IntegrityEnabled = row.IntegrityEnabled != 0,
                    AttackEnabled = row.AttackEnabled != 0,
                    SiteKey = row.SiteKey ?? "",
                    SiteId = row.SiteId,
                    SiteName = row.SiteName ?? "",
                    SiteDirectory = row.SiteDirectory ?? "",
                    ManualDirectory = row.ManualDirectory ?? "",
                    IntervalMinutes = (int)row.IntervalMinutes,
                    PerformanceLevel = string.IsNullOrEmpty(row.PerformanceLevel) ? "Standard" : row.PerformanceLevel,
                    RetentionDays = (int)row.RetentionDays,
                    Whitelist = row.Whitelist ?? "",
                    PathExclusions = row.PathExclusions ?? "",
                    UseForwardedFor = row.UseForwardedFor != 0,
                    NotifyMail = row.NotifyMail != 0,
                    ReminderDays = (int)row.ReminderDays,
                    UpdatedAt = row.UpdatedAt,
                    UpdatedBy = row.UpdatedBy ?? "",
                };
            }
        }

        /// <summary>SaveSetting：單列 UPSERT（Id=1）。</summary>
        public void SaveSetting(WebLogSetting s)
        {
            // Flattens the setting into SQL values: bools become 1/0 and null strings become "". A
            // null PerformanceLevel is stored as "Standard", but an empty one is stored empty and
            // only turns into "Standard" when GetSetting reads it.
            var p = new
            {
                Enabled = s.Enabled ? 1 : 0,
                IntegrityEnabled = s.IntegrityEnabled ? 1 : 0,
                AttackEnabled = s.AttackEnabled ? 1 : 0,
                SiteKey = s.SiteKey ?? "",
                SiteId = s.SiteId,
                SiteName = s.SiteName ?? "",
                SiteDirectory = s.SiteDirectory ?? "",
                ManualDirectory = s.ManualDirectory ?? "",
                IntervalMinutes = s.IntervalMinutes,
                PerformanceLevel = s.PerformanceLevel ?? "Standard",
                RetentionDays = s.RetentionDays,
                Whitelist = s.Whitelist ?? "",
                PathExclusions = s.PathExclusions ?? "",
                UseForwardedFor = s.UseForwardedFor ? 1 : 0,
                NotifyMail = s.NotifyMail ? 1 : 0,
                ReminderDays = s.ReminderDays,
                UpdatedAt = s.UpdatedAt,
                UpdatedBy = s.UpdatedBy ?? "",
            };
            // The UPDATE and the fallback INSERT share one transaction, so a failure in either
            // leaves the earlier row unchanged.
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // An update followed by an insert gives an upsert that works on both dialects
                // without MERGE or ON CONFLICT. The affected-row count tells whether the Id = 1
                // row was there.
                var affected = c.Execute(
                    "UPDATE WebLogSetting SET Enabled = @Enabled, IntegrityEnabled = @IntegrityEnabled, AttackEnabled = @AttackEnabled, SiteKey = @SiteKey,\r\n" +
                    "                         SiteId = @SiteId, SiteName = @SiteName, SiteDirectory = @SiteDirectory, ManualDirectory = @ManualDirectory,\r\n" +
                    "                         IntervalMinutes = @IntervalMinutes, PerformanceLevel = @PerformanceLevel, RetentionDays = @RetentionDays, Whitelist = @Whitelist,\r\n" +
                    "                         PathExclusions = @PathExclusions, UseForwardedFor = @UseForwardedFor, NotifyMail = @NotifyMail, ReminderDays = @ReminderDays,\r\n" +
                    "                         UpdatedAt = @UpdatedAt, UpdatedBy = @UpdatedBy\r\n" +
                    "                  WHERE Id = 1", p, tx);
                // Zero rows updated means no settings row exists yet, so the row is inserted with
                // a fixed Id of 1.
                if (affected == 0)
                {
                    c.Execute(
                        "INSERT INTO WebLogSetting (Id, Enabled, IntegrityEnabled, AttackEnabled, SiteKey, SiteId, SiteName, SiteDirectory, ManualDirectory,\r\n" +
                        "                             IntervalMinutes, PerformanceLevel, RetentionDays, Whitelist, PathExclusions, UseForwardedFor, NotifyMail, ReminderDays, UpdatedAt, UpdatedBy)\r\n" +
                        "                      VALUES (1, @Enabled, @IntegrityEnabled, @AttackEnabled, @SiteKey, @SiteId, @SiteName, @SiteDirectory, @ManualDirectory,\r\n" +
                        "                             @IntervalMinutes, @PerformanceLevel, @RetentionDays, @Whitelist, @PathExclusions, @UseForwardedFor, @NotifyMail, @ReminderDays, @UpdatedAt, @UpdatedBy)", p, tx);
                }
                // Without this commit, disposing the transaction would discard both statements.
                tx.Commit();
            }
        }

        /// <summary>UpdateSiteInfo：只更新網站名稱 / 目錄。</summary>
        public void UpdateSiteInfo(string siteKey, string siteName, string directory)
        {
            using (var c = Open())
            {
                // Changes the row only when its stored SiteKey equals siteKey. If there is no
                // settings row or the key differs, nothing changes and no error is raised. Null
                // name or directory values are stored as "".
                c.Execute("UPDATE WebLogSetting SET SiteName = @siteName, SiteDirectory = @directory WHERE Id = 1 AND SiteKey = @siteKey",
                    new { siteKey, siteName = siteName ?? "", directory = directory ?? "" });
            }
        }

        // ============================================================
        // 掃描時窗
        // ============================================================

        public IReadOnlyList<WebLogScanWindow> GetScanWindows()
        {
            using (var c = Open())
            {
                // Returns every window ordered by StartTime, with columns mapped by name onto
                // WebLogScanWindow.
                return c.Query<WebLogScanWindow>(
                    "SELECT Id, StartTime, EndTime, Ips, Note FROM WebLogScanWindow ORDER BY StartTime").ToList();
            }
        }

        public long AddScanWindow(WebLogScanWindow w)
        {
            using (var c = Open())
            {
                // The INSERT and the identity query go in one batch on one connection.
                // last_insert_rowid is per connection and SCOPE_IDENTITY is per scope, so both
                // return the row just inserted. SCOPE_IDENTITY is numeric and is cast to BIGINT to
                // read as long.
                var sql = "INSERT INTO WebLogScanWindow (StartTime, EndTime, Ips, Note) VALUES (@StartTime, @EndTime, @Ips, @Note);" +
                          (IsMssql ? " SELECT CAST(SCOPE_IDENTITY() AS BIGINT);" : " SELECT last_insert_rowid();");
                // Null Ips or Note are stored as "". The returned value is the new Id.
                return c.ExecuteScalar<long>(sql, new { w.StartTime, w.EndTime, Ips = w.Ips ?? "", Note = w.Note ?? "" });
            }
        }

        public int DeleteScanWindow(long id)
        {
            using (var c = Open())
            {
                // Returns the number of rows deleted: 0 when no window has that Id, otherwise 1.
                return c.Execute("DELETE FROM WebLogScanWindow WHERE Id = @id", new { id });
            }
        }

        // ============================================================
        // 掃描狀態
        // ============================================================

        /// <summary>曾為此站建過狀態的站點代碼（來源已移除時供清理狀態用）。</summary>
        public IReadOnlyList<string> GetStateSiteKeys()
        {
            using (var c = Open())
            {
                // UNION removes exact duplicates across both state tables. The case-insensitive
                // Distinct also merges keys that differ only in case, keeping the first one seen;
                // for example "SiteA" and "sitea" give one entry. NULL and empty keys are dropped.
                return c.Query<string>(
                        "SELECT SiteKey FROM WebLogSourceState UNION SELECT SiteKey FROM WebLogFileState")
                    .Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        /// <summary>
        /// Mirrors the WebLogFileState columns that LoadSourceState selects. RowId and SiteKey are
        /// not read back.
        /// </summary>
        private sealed class FileRow
        {
            public string FileName, Segments, Fields, FinalHash;
            public DateTime CreationUtc, LastWriteUtc;
            public long LastLength, ReadOffset, HashedTo, FinalLength;
            public DateTime? ArchivedUtc, LastVerifiedUtc;
        }

        /// <summary>
        /// Holds the WebLogSourceState columns; all of them are nullable.
        /// </summary>
        private sealed class SourceRow
        {
            public DateTime? FirstSeenUtc, LastRunUtc;
            public string StaleReportedFor;
        }

        /// <summary>LoadSourceState：讀原始碼狀態；從未掃過則回 null。</summary>
        public WebLogSourceState LoadSourceState(string siteKey)
        {
            using (var c = Open())
            {
                // The source row and the file rows are read separately, so a site can have either
                // one without the other.
                var source = c.QueryFirstOrDefault<SourceRow>(
                    "SELECT FirstSeenUtc, LastRunUtc, StaleReportedFor FROM WebLogSourceState WHERE SiteKey = @siteKey", new { siteKey });
                var files = c.Query<FileRow>(
                    "SELECT FileName, CreationUtc, LastWriteUtc, LastLength, ReadOffset, HashedTo, Segments, Fields, FinalHash, FinalLength, ArchivedUtc, LastVerifiedUtc\r\n" +
                    "                  FROM WebLogFileState WHERE SiteKey = @siteKey", new { siteKey }).ToList();
                // Returns null only when the site has neither a source row nor file rows. File
                // rows with no source row still produce a state, with null FirstSeenUtc and
                // LastRunUtc.
                if (source == null && files.Count == 0)
                {
                    return null;
                }
                // DATETIME columns do not keep DateTimeKind, so Utc relabels each value as UTC
                // without shifting its clock time.
                var state = new WebLogSourceState
                {
                    FirstSeenUtc = Utc(source?.FirstSeenUtc),
                    LastRunUtc = Utc(source?.LastRunUtc),
                    StaleReportedFor = source?.StaleReportedFor,
                };
                foreach (var f in files)
                {
                    // The file name is the key in state.Files, so rows without one cannot be
                    // placed and are skipped.
                    if (string.IsNullOrEmpty(f.FileName))
                    {
                        continue;
                    }
                    List<WebLogSegment> segments;
                    try
                    {
                        // NULL or empty text gives an empty list, and JSON "null" deserializes to
                        // null and also gives an empty list. Malformed JSON is caught below, so
                        // one bad row does not fail the whole load.
                        segments = string.IsNullOrEmpty(f.Segments)
                            ? new List<WebLogSegment>()
                            : JsonSerializer.Deserialize<List<WebLogSegment>>(f.Segments, Json) ?? new List<WebLogSegment>();
                    }
                    catch (JsonException)
                    {
                        segments = new List<WebLogSegment>();
                    }
                    // A later row with the same FileName overwrites the earlier entry.
                    state.Files[f.FileName] = new WebLogFileState
                    {
                        Name = f.FileName,
                        CreationUtc = Utc(f.CreationUtc),
                        LastWriteUtc = Utc(f.LastWriteUtc),
                        LastLength = f.LastLength,
                        Offset = f.ReadOffset,
                        HashedTo = segments.Count == 0 && string.IsNullOrEmpty(f.FinalHash) ? 0 : f.HashedTo,
                        Segments = segments,
                        Fields = f.Fields ?? "",
                        FinalHash = string.IsNullOrEmpty(f.FinalHash) ? null : f.FinalHash,
                        FinalLength = f.FinalLength,
                        ArchivedUtc = Utc(f.ArchivedUtc),
                        LastVerifiedUtc = Utc(f.LastVerifiedUtc),
                    };
                }
                return state;
            }
        }

        /// <summary>ClearSourceState：刪除此站的原始碼狀態與檔案狀態。</summary>
        public void ClearSourceState(string siteKey)
        {
            // Deletes both state tables for the site in one transaction. Findings, runs, access
            // logs and alerts for the site are not touched.
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                c.Execute("DELETE FROM WebLogFileState WHERE SiteKey = @siteKey", new { siteKey }, tx);
                c.Execute("DELETE FROM WebLogSourceState WHERE SiteKey = @siteKey", new { siteKey }, tx);
                tx.Commit();
            }
        }

        /// <summary>SaveRound：一輪掃描的全部產出於單一交易原子寫入。</summary>
        public long SaveRound(WebLogRoundRecord rec)
        {
            // Every write of the round shares this transaction. If any statement throws, the
            // transaction is disposed without a commit and nothing from the round is saved.
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // With no SourceState, the stored state for the site is left as it was, and only
                // the run, logs, findings and alerts are written.
                if (rec.SourceState != null)
                {
                    var ss = rec.SourceState;
                    // The source row is replaced by delete-then-insert under rec.SiteKey, not
                    // run.SiteKey.
                    c.Execute("DELETE FROM WebLogSourceState WHERE SiteKey = @SiteKey", new { rec.SiteKey }, tx);
                    c.Execute(
                        "INSERT INTO WebLogSourceState (SiteKey, FirstSeenUtc, LastRunUtc, StaleReportedFor) " +
                        "VALUES (@SiteKey, @FirstSeenUtc, @LastRunUtc, @StaleReportedFor)",
                        new { rec.SiteKey, ss.FirstSeenUtc, ss.LastRunUtc, ss.StaleReportedFor }, tx);
                    // All file rows for the site are deleted before re-insert. Any file missing
                    // from ss.Files loses its stored state.
                    c.Execute("DELETE FROM WebLogFileState WHERE SiteKey = @SiteKey", new { rec.SiteKey }, tx);
                    foreach (var f in ss.Files.Values)
                    {
                        c.Execute(
                            "INSERT INTO WebLogFileState (SiteKey, FileName, CreationUtc, LastWriteUtc, LastLength, ReadOffset, HashedTo, Segments, Fields,\r\n" +
                            "                                 FinalHash, FinalLength, ArchivedUtc, LastVerifiedUtc)\r\n" +
                            "                          VALUES (@SiteKey, @FileName, @CreationUtc, @LastWriteUtc, @LastLength, @ReadOffset, @HashedTo, @Segments, @Fields,\r\n" +
                            "                                 @FinalHash, @FinalLength, @ArchivedUtc, @LastVerifiedUtc)",
                            new
                            {
                                rec.SiteKey,
                                FileName = f.Name,
                                f.CreationUtc,
                                f.LastWriteUtc,
                                f.LastLength,
                                ReadOffset = f.Offset,
                                f.HashedTo,
                                Segments = JsonSerializer.Serialize(f.Segments, Json),
                                Fields = f.Fields ?? "",
                                f.FinalHash,
                                f.FinalLength,
                                f.ArchivedUtc,
                                f.LastVerifiedUtc,
                            }, tx);
                    }
                }

                var run = rec.Run;
                // SyncStatus is always written as 0. The identity query is appended as in
                // AddScanWindow, so ExecuteScalar returns the new RunId.
                var runSql = "INSERT INTO WebLogCheckRun (SiteKey, SiteName, StartTime, EndTime, Lines, BytesRead, BytesHashed, CpuMs, LagSeconds, Findings, IntegrityAlerts,\r\n" +
                             "                         StopReason, Status, Message, SyncStatus, Requests, NotFound, ServerErrors)\r\n" +
                             "                  VALUES (@SiteKey, @SiteName, @StartTime, @EndTime, @Lines, @BytesRead, @BytesHashed, @CpuMs, @LagSeconds, @Findings, @IntegrityAlerts,\r\n" +
                             "                         @StopReason, @Status, @Message, 0, @Requests, @NotFound, @ServerErrors);" +
                             (IsMssql ? " SELECT CAST(SCOPE_IDENTITY() AS BIGINT);" : " SELECT last_insert_rowid();");
                // Text is clipped to the column widths: StopReason to 200 and Message to 1000.
                // Clip turns null into "", so these columns never receive NULL from here.
                var runId = c.ExecuteScalar<long>(runSql, new
                {
                    SiteKey = run.SiteKey ?? "",
                    SiteName = run.SiteName ?? "",
                    run.StartTime,
                    run.EndTime,
                    run.Lines,
                    run.BytesRead,
                    run.BytesHashed,
                    run.CpuMs,
                    run.LagSeconds,
                    run.Findings,
                    run.IntegrityAlerts,
                    StopReason = Clip(run.StopReason, 200),
                    Status = run.Status ?? "",
                    Message = Clip(run.Message, 1000),
                    run.Requests,
                    run.NotFound,
                    run.ServerErrors,
                }, tx);

                // Every log row gets the runId just returned, which ties it to this round's run.
                // The entry's Count goes into HitCount.
                foreach (var a in rec.AccessLogs)
                {
                    c.Execute(
                        "INSERT INTO WebAccessLog (RunId, SiteKey, SiteName, ClientIp, Signal, RuleName, Severity, HitCount, FirstTime, LastTime, Sample, InScanWindow, CreateDate, SyncStatus)\r\n" +
                        "                      VALUES (@RunId, @SiteKey, @SiteName, @ClientIp, @Signal, @RuleName, @Severity, @HitCount, @FirstTime, @LastTime, @Sample, @InScanWindow, @CreateDate, 0)",
                        new
                        {
                            RunId = runId,
                            a.SiteKey,
                            SiteName = Clip(a.SiteName, 200),
                            ClientIp = Clip(a.ClientIp, 64),
                            a.Signal,
                            RuleName = Clip(a.RuleName, 200),
                            a.Severity,
                            HitCount = a.Count,
                            a.FirstTime,
                            a.LastTime,
                            Sample = Clip(a.Sample, 400),
                            InScanWindow = a.InScanWindow ? 1 : 0,
                            a.CreateDate,
                        }, tx);
                }

                foreach (var f in rec.FindingDeltas)
                {
                    // The CASEs read the row as it was before the UPDATE, so they still see
                    // Resolved even though Status is set to Open in the same statement. An open
                    // row adds to HitCount, keeps FirstTime and keeps the later LastTime. For
                    // example, HitCount 10 at 12:00 plus a delta of 3 at 11:50 gives 13 at 12:00.
                    // A resolved row restarts at 3 with the delta's times and a cleared
                    // notification mark.
                    var updated = c.Execute(
                        // 狀態判斷以資料庫現況為準（Status）：已解除者重新開啟時不接舊命中數 / 時間 / 已通知水位
                        "UPDATE WebAccessFinding SET\r\n" +
                        "                             HitCount = CASE WHEN Status = @Resolved THEN @HitCount ELSE HitCount + @HitCount END,\r\n" +
                        "                             FirstTime = CASE WHEN Status = @Resolved THEN @FirstTime ELSE FirstTime END,\r\n" +
                        "                             LastTime = CASE WHEN Status = @Resolved OR LastTime IS NULL OR @LastTime > LastTime THEN @LastTime ELSE LastTime END,\r\n" +
                        "                             LastNotifiedAt = CASE WHEN Status = @Resolved THEN NULL ELSE LastNotifiedAt END,\r\n" +
                        "                             NotifiedHitCount = CASE WHEN Status = @Resolved THEN 0 ELSE NotifiedHitCount END,\r\n" +
                        "                             SiteName = @SiteName, RuleName = @RuleName, Severity = @Severity, Samples = @Samples, InScanWindow = @InScanWindow,\r\n" +
                        "                             Status = @Open, ResolvedAt = NULL\r\n" +
                        "                      WHERE FindingKey = @FindingKey",
                        new
                        {
                            f.FindingKey,
                            f.SiteKey,
                            SiteName = Clip(f.SiteName, 200),
                            ClientIp = Clip(f.ClientIp, 64),
                            f.Signal,
                            f.RuleId,
                            RuleName = Clip(f.RuleName, 200),
                            f.Severity,
                            HitCount = f.Count,
                            f.FirstTime,
                            f.LastTime,
                            Samples = Clip(f.Samples, 1000),
                            InScanWindow = f.InScanWindow ? 1 : 0,
                            Open = "Open",
                            Resolved = "Resolved",
                        }, tx);
                    // Zero rows updated means the FindingKey is new, so it is inserted as Open
                    // with its notification count at 0 and no LastNotifiedAt.
                    if (updated == 0)
                    {
                        c.Execute(
                            // 新建的偵測紀錄通知水位 = 0
                            "INSERT INTO WebAccessFinding (FindingKey, SiteKey, SiteName, ClientIp, Signal, RuleId, RuleName, Severity, HitCount, FirstTime, LastTime,\r\n" +
                            "                                 Samples, InScanWindow, Status, ResolvedAt, LastNotifiedAt, NotifiedHitCount)\r\n" +
                            "                          VALUES (@FindingKey, @SiteKey, @SiteName, @ClientIp, @Signal, @RuleId, @RuleName, @Severity, @HitCount, @FirstTime, @LastTime,\r\n" +
                            "                                 @Samples, @InScanWindow, @Open, NULL, NULL, 0)",
                            new
                            {
                                f.FindingKey,
                                f.SiteKey,
                                SiteName = Clip(f.SiteName, 200),
                                ClientIp = Clip(f.ClientIp, 64),
                                f.Signal,
                                f.RuleId,
                                RuleName = Clip(f.RuleName, 200),
                                f.Severity,
                                HitCount = f.Count,
                                f.FirstTime,
                                f.LastTime,
                                Samples = Clip(f.Samples, 1000),
                                InScanWindow = f.InScanWindow ? 1 : 0,
                                Open = "Open",
                            }, tx);
                    }
                }

                foreach (var alert in rec.IntegrityAlerts)
                {
                    // Each alert is inserted as a new row, with no de-duplication. It starts
                    // Unconfirmed, with ConfirmedBy, ConfirmedAt and NotifiedAt NULL.
                    c.Execute(
                        "INSERT INTO WebLogIntegrityAlert (SiteKey, FileName, Kind, Detail, DetectedAt, Status, ConfirmedBy, ConfirmedAt, NotifiedAt)\r\n" +
                        "                      VALUES (@SiteKey, @FileName, @Kind, @Detail, @DetectedAt, @Status, NULL, NULL, NULL)",
                        new
                        {
                            alert.SiteKey,
                            FileName = Clip(alert.FileName, 260),
                            alert.Kind,
                            Detail = Clip(alert.Detail, 1000),
                            alert.DetectedAt,
                            Status = "Unconfirmed",
                        }, tx);
                }

                tx.Commit();
                // Returned only after the commit, so a RunId returned here always refers to a
                // saved run.
                return runId;
            }
        }

        /// <summary>狀態轉換：超過（LastTime 早於 before）→ 已解除。回受影響列數。</summary>
        public int ResolveStaleFindings(DateTime before, DateTime now)
        {
            using (var c = Open())
            {
                // Open findings whose LastTime is strictly earlier than before become Resolved
                // with ResolvedAt = now. For example, with before at 10:00, a finding last seen at
                // 09:59 is resolved and one at 10:00 stays Open. A NULL LastTime never matches.
                // The result is the number of rows changed.
                return c.Execute(
                    "UPDATE WebAccessFinding SET Status = @Resolved, ResolvedAt = @now WHERE Status = @Open AND LastTime < @before",
                    new { Resolved = "Resolved", Open = "Open", before, now });
            }
        }

        /// <summary>刪除解除時間早於 before 者（由呼叫端傳入 before）。回受影響列數。</summary>
        public int PurgeResolvedFindings(DateTime before)
        {
            using (var c = Open())
            {
                // Deletes only Resolved rows whose ResolvedAt is strictly earlier than before.
                // Open rows, and rows with a NULL ResolvedAt, stay.
                return c.Execute(
                    "DELETE FROM WebAccessFinding WHERE Status = @Resolved AND ResolvedAt < @before",
                    new { Resolved = "Resolved", before });
            }
        }

        private sealed class FindingRow
        {
            /// <summary>
            /// Maps the WebAccessFinding columns selected by GetOpenFindings; InScanWindow stays an
            /// integer until it is mapped.
            /// </summary>
            public string FindingKey, SiteKey, SiteName, ClientIp, Signal, RuleId, RuleName, Severity, Samples, Status;
            public long HitCount, InScanWindow, NotifiedHitCount;
            public DateTime FirstTime, LastTime;
            public DateTime? ResolvedAt, LastNotifiedAt;
        }

        /// <summary>GetOpenFindings：僅「未解除」狀態者。</summary>
        public IReadOnlyList<WebAccessFinding> GetOpenFindings()
        {
            using (var c = Open())
            {
                // Returns only Open rows, with the most recent LastTime first. COALESCE gives 0
                // for rows whose NotifiedHitCount is NULL because the column was added after they
                // were written.
                return c.Query<FindingRow>(
                        "SELECT FindingKey, SiteKey, SiteName, ClientIp, Signal, RuleId, RuleName, Severity, HitCount, FirstTime, LastTime, Samples, InScanWindow,\r\n" +
                        "                         Status, ResolvedAt, LastNotifiedAt, COALESCE(NotifiedHitCount, 0) AS NotifiedHitCount\r\n" +
                        "                  FROM WebAccessFinding WHERE Status = @Open ORDER BY LastTime DESC",
                        new { Open = "Open" })
                    .Select(r => new WebAccessFinding
                    {
                        FindingKey = r.FindingKey ?? "",
                        SiteKey = r.SiteKey ?? "",
                        SiteName = r.SiteName ?? "",
                        ClientIp = r.ClientIp ?? "",
                        Signal = r.Signal ?? "",
                        RuleId = r.RuleId ?? "",
                        RuleName = r.RuleName ?? "",
                        Severity = r.Severity ?? "",
                        Count = r.HitCount,
                        FirstTime = r.FirstTime,
                        LastTime = r.LastTime,
                        Samples = r.Samples ?? "",
                        InScanWindow = r.InScanWindow != 0,
                        Status = r.Status ?? "",
                        ResolvedAt = r.ResolvedAt,
                        LastNotifiedAt = r.LastNotifiedAt,
                        NotifiedCount = r.NotifiedHitCount,
                    }).ToList();
            }
        }

        // ---- 報表／檢查紀錄查詢 ----

        /// <summary>GetRuns：依啟動時間範圍（半開區間 [periodStart, periodEndExclusive)）取檢查執行紀錄。</summary>
        public IReadOnlyList<WebLogCheckRun> GetRuns(DateTime periodStart, DateTime periodEndExclusive)
        {
            using (var c = Open())
            {
                // The range is half-open, so a run starting exactly at periodEndExclusive falls in
                // the next period. Results are newest RunId first and map by column name onto
                // WebLogCheckRun.
                return c.Query<WebLogCheckRun>(
                    "SELECT RunId, SiteKey, SiteName, StartTime, EndTime, Lines, BytesRead, BytesHashed, CpuMs, LagSeconds, Findings, IntegrityAlerts,\r\n" +
                    "                         StopReason, Status, Message, SyncStatus, Requests, NotFound, ServerErrors\r\n" +
                    "                  FROM WebLogCheckRun WHERE StartTime >= @periodStart AND StartTime < @periodEndExclusive ORDER BY RunId DESC",
                    new { periodStart, periodEndExclusive }).ToList();
            }
        }

        private sealed class AccessRow
        {
            /// <summary>
            /// Integer columns are read as long; SyncStatus is narrowed to int when mapped.
            /// </summary>
            public long Id, RunId, HitCount, InScanWindow, SyncStatus;
            public string SiteKey, SiteName, ClientIp, Signal, RuleName, Severity, Sample;
            public DateTime FirstTime, LastTime, CreateDate;
        }

        /// <summary>GetAccessLogs：依建立時間範圍（半開區間 [periodStart, periodEndExclusive)）取存取紀錄。</summary>
        public IReadOnlyList<WebAccessLogEntry> GetAccessLogs(DateTime periodStart, DateTime periodEndExclusive)
        {
            using (var c = Open())
            {
                // The same half-open range as GetRuns, on CreateDate. Rows come newest Id first,
                // with NULL strings turned into "" and InScanWindow turned from 0/1 into a bool.
                return c.Query<AccessRow>(
                        "SELECT Id, RunId, SiteKey, SiteName, ClientIp, Signal, RuleName, Severity, HitCount, FirstTime, LastTime, Sample, InScanWindow, CreateDate, SyncStatus\r\n" +
                        "                  FROM WebAccessLog WHERE CreateDate >= @periodStart AND CreateDate < @periodEndExclusive ORDER BY Id DESC",
                        new { periodStart, periodEndExclusive })
                    .Select(r => new WebAccessLogEntry
                    {
                        Id = r.Id,
                        RunId = r.RunId,
                        SiteKey = r.SiteKey ?? "",
                        SiteName = r.SiteName ?? "",
                        ClientIp = r.ClientIp ?? "",
                        Signal = r.Signal ?? "",
                        RuleName = r.RuleName ?? "",
                        Severity = r.Severity ?? "",
                        Count = r.HitCount,
                        FirstTime = r.FirstTime,
                        LastTime = r.LastTime,
                        Sample = r.Sample ?? "",
                        InScanWindow = r.InScanWindow != 0,
                        CreateDate = r.CreateDate,
                        SyncStatus = (int)r.SyncStatus,
                    }).ToList();
            }
        }

        // ---- 完整性事件 ----

        /// <summary>GetIntegrityAlerts：unconfirmedOnly 為真時僅取未確認者，否則取全部。</summary>
        public IReadOnlyList<WebLogIntegrityAlert> GetIntegrityAlerts(bool unconfirmedOnly)
        {
            // The base query is built first; the Status filter is appended only when
            // unconfirmedOnly is set.
            var sql = "SELECT Id, SiteKey, FileName, Kind, Detail, DetectedAt, Status, ConfirmedBy, ConfirmedAt, NotifiedAt\r\n" +
                      "                  FROM WebLogIntegrityAlert";
            if (unconfirmedOnly)
            {
                sql += " WHERE Status = @Unconfirmed";
            }
            using (var c = Open())
            {
                // The same parameter object is passed whether or not the filter was added. Results
                // are newest Id first.
                return c.Query<WebLogIntegrityAlert>(
                    sql + " ORDER BY Id DESC",
                    new { Unconfirmed = "Unconfirmed" }).ToList();
            }
        }

        // ---- 通知水位 ----

        /// <summary>通知發出後更新水位列（NotifiedHitCount 為處理當下的命中數）。</summary>
        public void MarkFindingsNotified(IEnumerable<WebAccessFinding> findings, DateTime at)
        {
            // A null or empty sequence returns at once without opening a connection.
            var list = findings?.ToList() ?? new List<WebAccessFinding>();
            if (list.Count == 0)
            {
                return;
            }
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // Each finding is updated on its own row in one transaction. NotifiedHitCount
                // takes the Count held in the passed object, not a value read again from the
                // table. A FindingKey with no row updates nothing and raises no error.
                foreach (var f in list)
                {
                    c.Execute("UPDATE WebAccessFinding SET LastNotifiedAt = @at, NotifiedHitCount = @Count WHERE FindingKey = @FindingKey",
                        new { at, f.Count, f.FindingKey }, tx);
                }
                tx.Commit();
            }
        }

        /// <summary>未通知過的完整性事件。</summary>
        public IReadOnlyList<WebLogIntegrityAlert> GetUnnotifiedIntegrityAlerts()
        {
            using (var c = Open())
            {
                // Returns alerts never marked as notified, oldest Id first, whatever their
                // confirmation status.
                return c.Query<WebLogIntegrityAlert>(
                    "SELECT Id, SiteKey, FileName, Kind, Detail, DetectedAt, Status, ConfirmedBy, ConfirmedAt, NotifiedAt\r\n" +
                    "                  FROM WebLogIntegrityAlert WHERE NotifiedAt IS NULL ORDER BY Id").ToList();
            }
        }

        /// <summary>已通知的事件記號。</summary>
        public void MarkIntegrityAlertsNotified(IEnumerable<long> ids, DateTime at)
        {
            // Duplicate ids are dropped first, so each row gets at most one UPDATE.
            var list = ids?.Distinct().ToList() ?? new List<long>();
            if (list.Count == 0)
            {
                return;
            }
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                foreach (var id in list)
                {
                    // The NotifiedAt IS NULL guard keeps the first notification time. Marking an
                    // id a second time leaves the stored time unchanged.
                    c.Execute("UPDATE WebLogIntegrityAlert SET NotifiedAt = @at WHERE Id = @id AND NotifiedAt IS NULL", new { at, id }, tx);
                }
                tx.Commit();
            }
        }

        /// <summary>回看確認：未確認 → 已確認（記確認人 / 時間）。回是否成功更新。</summary>
        public bool ConfirmIntegrityAlert(long id, string confirmedBy, DateTime at)
        {
            using (var c = Open())
            {
                // Only an Unconfirmed alert can move to Confirmed. The result is false for an
                // unknown id or an alert that is already confirmed. confirmedBy is clipped to 200
                // characters, and null becomes "".
                return c.Execute(
                    "UPDATE WebLogIntegrityAlert SET Status = @Confirmed, ConfirmedBy = @confirmedBy, ConfirmedAt = @at WHERE Id = @id AND Status = @Unconfirmed",
                    new { Confirmed = "Confirmed", Unconfirmed = "Unconfirmed", confirmedBy = Clip(confirmedBy, 200), at, id }) > 0;
            }
        }

        // ---- 規則參數調校覆寫 ----

        private sealed class ParamRow
        {
            /// <summary>
            /// Value is read as double, which matches the FLOAT/REAL column.
            /// </summary>
            public string RuleId, Name;
            public double Value;
        }

        /// <summary>讀取所有「規則參數調校」覆寫值；鍵為 "規則ID:參數名"（不分大小寫）。</summary>
        public IReadOnlyDictionary<string, double> GetRuleParameterOverrides()
        {
            using (var c = Open())
            {
                // Keys are compared case-insensitively, so lookups with any casing of a rule id or
                // parameter name hit the same entry.
                var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in c.Query<ParamRow>("SELECT RuleId, Name, Value FROM WebLogRuleParameter"))
                {
                    // Rows with a blank RuleId or Name are skipped. Trimmed keys that clash, such
                    // as "R1 " and "r1", leave the later row's value.
                    if (!string.IsNullOrWhiteSpace(r.RuleId) && !string.IsNullOrWhiteSpace(r.Name))
                    {
                        // For example, RuleId "Scan " with Name "Threshold" becomes the key
                        // "Scan:Threshold".
                        map[r.RuleId.Trim() + ":" + r.Name.Trim()] = r.Value;
                    }
                }
                return map;
            }
        }

        /// <summary>覆寫整份「規則參數調校」（傳 null／空 = 全部還原成程式內建值）。</summary>
        public void SaveRuleParameterOverrides(IReadOnlyDictionary<string, double> overrides)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // The whole table is cleared inside the transaction before re-inserting, so a null
                // or empty map leaves no overrides, and a failed insert keeps the previous set.
                c.Execute("DELETE FROM WebLogRuleParameter", transaction: tx);
                foreach (var kv in overrides ?? new Dictionary<string, double>())
                {
                    var k = kv.Key ?? "";
                    // Splits at the first colon. For "R1:limit" idx is 2, giving "R1" and "limit";
                    // "a:b:c" gives RuleId "a" and Name "b:c".
                    var idx = k.IndexOf(':');
                    // Keys with no colon (idx -1), with the colon first (idx 0), or with the colon
                    // last are skipped. A part made only of spaces passes this test and is stored
                    // as "" after Trim, which GetRuleParameterOverrides then skips.
                    if (idx <= 0 || idx >= k.Length - 1)
                    {
                        continue;
                    }
                    c.Execute("INSERT INTO WebLogRuleParameter (RuleId, Name, Value, UpdatedAt) VALUES (@RuleId, @Name, @Value, @UpdatedAt)",
                        new { RuleId = Clip(k.Substring(0, idx).Trim(), 32), Name = Clip(k.Substring(idx + 1).Trim(), 64), Value = kv.Value, UpdatedAt = DateTime.Now }, tx);
                }
                tx.Commit();
            }
        }

        // ---- 工具 ----

        private static DateTime Utc(DateTime d)
        {
            // Leaves default(DateTime), which the FileRow fields hold for a missing value, as it
            // is with Unspecified kind. Any other value is relabelled UTC without conversion.
            return d == default ? d : DateTime.SpecifyKind(d, DateTimeKind.Utc);
        }

        private static DateTime? Utc(DateTime? d)
        {
            // Null stays null. Unlike the non-nullable overload, a non-null default value is also
            // relabelled UTC.
            return d.HasValue ? DateTime.SpecifyKind(d.Value, DateTimeKind.Utc) : (DateTime?)null;
        }

        private static string Clip(string s, int max)
        {
            // Null or empty gives "". Longer text is cut to its first max UTF-16 characters, so a
            // 250-character name with max 200 keeps the first 200.
            return string.IsNullOrEmpty(s) ? "" : (s.Length > max ? s.Substring(0, max) : s);
        }

        /// <summary>
        /// One default options instance serves both Serialize in SaveRound and Deserialize in
        /// LoadSourceState, so segment property names are written and matched the same way.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions();
    }
}
