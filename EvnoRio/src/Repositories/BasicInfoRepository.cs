/*
 * Reads the first row of the Setting table and updates its rows, adding two newer columns to older
 * databases on first use. GetBasicInfo first makes sure AlertCooldownMinutes and
 * NetworkHighThresholdKBps exist. It then selects only the columns known to be present into
 * BasicInfoDTO and converts that into BasicInfo, filling defaults for nulls and parsing the
 * comma-separated EventsCode. The column checks are cached in static fields shared by every
 * instance and guarded by one lock. UpdatePulledSettings and UpdateSettingsUpdatedAt write values
 * back.
 */
using Dapper;
using System;
using System.Linq;
using EvnoRio.DataAccess;

namespace EvnoRio.Repositories
{
    public class BasicInfoRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        private readonly string _databaseType;
        /// <summary>
        /// This cache has three states per process. Null means not yet checked, true means the
        /// column exists or was added, and false means adding it failed and will not be retried
        /// until restart. Because the field is static, the result applies to every instance,
        /// whichever provider it uses.
        /// </summary>
        private static bool? _hasAlertCooldownColumn;
        /// <summary>
        /// Uses the same three states as above, for NetworkHighThresholdKBps.
        /// </summary>
        private static bool? _hasNetworkHighThresholdColumn;

        public BasicInfoRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider ?? throw new ArgumentNullException(nameof(dbProvider));
            _databaseType = databaseType ?? throw new ArgumentNullException(nameof(databaseType));
        }

        /// <summary>
        /// Reads the Utility settings and throws InvalidOperationException when the type or
        /// connection string is null or empty.
        /// </summary>
        public BasicInfoRepository()
        {
            _databaseType = Utility.DatabaseType;
            string connectionString = Utility.ConnectionString;
            if (string.IsNullOrEmpty(_databaseType) || string.IsNullOrEmpty(connectionString))
                throw new InvalidOperationException("Database configuration is missing.");
            _dbProvider = DatabaseFactory.CreateDatabaseProvider(_databaseType, connectionString);
        }

        // 寬容遷移：AlertCooldownMinutes 是後補的欄位，舊 DB 可能沒有。讀到沒有就補一次並快取；
        // 欄位缺失不能讓 GetBasicInfo 整體失敗（那會把 ProtectPath/NetAdapter 等都變預設，比「沒冷卻」更糟）。
        private static readonly object _columnGate = new object();

        /// <summary>
        /// This is double-checked locking. The unlocked read returns at once after the first check,
        /// and the second read inside the lock stops two threads from both running the ALTER. Any
        /// exception caches false instead of propagating.
        /// </summary>
        private bool EnsureAlertCooldownColumn(System.Data.IDbConnection connection)
        {
            if (_hasAlertCooldownColumn.HasValue) return _hasAlertCooldownColumn.Value;
            lock (_columnGate)
            {
                if (_hasAlertCooldownColumn.HasValue) return _hasAlertCooldownColumn.Value;
                try
                {
                    if (_databaseType == "MSSQL")
                    {
                        // The existence check and the ALTER are one batch guarded by sys.columns,
                        // so running it when the column already exists changes nothing.
                        connection.Execute(@"
                            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE Name = N'AlertCooldownMinutes' AND Object_ID = Object_ID(N'Setting'))
                                ALTER TABLE [Setting] ADD [AlertCooldownMinutes] INT NULL");
                    }
                    else
                    {
                        var cols = connection.Query("PRAGMA table_info(Setting)");
                        if (!cols.Any(c => string.Equals((string)((System.Collections.Generic.IDictionary<string, object>)c)["name"], "AlertCooldownMinutes", StringComparison.OrdinalIgnoreCase)))
                            connection.Execute("ALTER TABLE [Setting] ADD [AlertCooldownMinutes] INTEGER NULL");
                    }
                    _hasAlertCooldownColumn = true;
                }
                catch (Exception ex)
                {
                    _hasAlertCooldownColumn = false; // 補欄失敗就别每次重試；告警冷卻退回預設 240 分鐘
                    // The logging call is wrapped so that a logging failure cannot escape this
                    // method; false is still returned.
                    try { Logger.ErrLog($"【Setting】補 AlertCooldownMinutes 欄位失敗，告警冷卻改用預設 240 分鐘：{ex.Message}", "BasicInfoRepository"); } catch { }
                }
                return _hasAlertCooldownColumn.Value;
            }
        }

        /// <summary>
        /// 寬容遷移：NetworkHighThresholdKBps 是後補的欄位（網路高流量告警門檻），舊 DB 可能沒有。
        /// 讀到沒有就補一次並快取；欄位缺失不能讓 GetBasicInfo 整體失敗。
        /// </summary>
        private bool EnsureNetworkHighThresholdColumn(System.Data.IDbConnection connection)
        {
            // Follows the same double-checked pattern and shares the same lock as
            // EnsureAlertCooldownColumn, so the two ALTERs never run at the same time.
            if (_hasNetworkHighThresholdColumn.HasValue) return _hasNetworkHighThresholdColumn.Value;
            lock (_columnGate)
            {
                if (_hasNetworkHighThresholdColumn.HasValue) return _hasNetworkHighThresholdColumn.Value;
                try
                {
                    if (_databaseType == "MSSQL")
                    {
                        connection.Execute(@"
                            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE Name = N'NetworkHighThresholdKBps' AND Object_ID = Object_ID(N'Setting'))
                                ALTER TABLE [Setting] ADD [NetworkHighThresholdKBps] INT NULL");
                    }
                    else
                    {
                        var cols = connection.Query("PRAGMA table_info(Setting)");
                        if (!cols.Any(c => string.Equals((string)((System.Collections.Generic.IDictionary<string, object>)c)["name"], "NetworkHighThresholdKBps", StringComparison.OrdinalIgnoreCase)))
                            connection.Execute("ALTER TABLE [Setting] ADD [NetworkHighThresholdKBps] INTEGER NULL");
                    }
                    _hasNetworkHighThresholdColumn = true;
                }
                catch (Exception ex)
                {
                    _hasNetworkHighThresholdColumn = false; // 補欄失敗就別每次重試；門檻退回預設 10000 KB/s
                    try { Logger.ErrLog($"【Setting】補 NetworkHighThresholdKBps 欄位失敗，網路高流量告警門檻改用預設 10000 KB/s：{ex.Message}", "BasicInfoRepository"); } catch { }
                }
                return _hasNetworkHighThresholdColumn.Value;
            }
        }

        /// <summary>NetworkHighThresholdKBps 欄位是否存在（必要時先補欄）。</summary>
        public bool HasNetworkHighThresholdColumn()
        {
            // The first call may add the column. Later calls return the cached answer without
            // querying, although a connection is still obtained and disposed.
            using (var connection = _dbProvider.GetConnection())
            {
                return EnsureNetworkHighThresholdColumn(connection);
            }
        }

        public BasicInfo GetBasicInfo()
        {
            using (var connection = _dbProvider.GetConnection())
            {
                // The Ensure calls run before the query is built, so the SELECT names only columns
                // that exist. When one returns false, its column is left out, the DTO property
                // stays null and the default below applies.
                bool hasCooldown = EnsureAlertCooldownColumn(connection);
                string cooldownCol = hasCooldown ? ", AlertCooldownMinutes" : "";
                bool hasNetworkThreshold = EnsureNetworkHighThresholdColumn(connection);
                string networkThresholdCol = hasNetworkThreshold ? ", NetworkHighThresholdKBps" : "";
                // Both variants read at most one row, using TOP 1 on SQL Server and LIMIT 1 on
                // SQLite. The interpolated holes add ", AlertCooldownMinutes" and ",
                // NetworkHighThresholdKBps" after SettingsUpdatedAt, or add nothing.
                string query = _databaseType == "MSSQL" ? $"""
                    SELECT TOP 1
                        ProtectPath,
                        ReceiveMail,
                        Host,
                        BackupPath,
                        IsolationPath,
                        PeriodTime,
                        DiskCheckPeriodTime,
                        WinCheckPeriodTime,
                        EventsCheckPeriodTime,
                        IISLogCheckPeriodTime,
                        NetAdapter,
                        EventsCode,
                        CpuThreshold,
                        MemoryThreshold,
                        SettingsUpdatedAt{cooldownCol}{networkThresholdCol}
                   FROM Setting
                   """ : $"""
                    SELECT
                        ProtectPath,
                        ReceiveMail,
                        Host,
                        BackupPath,
                        IsolationPath,
                        PeriodTime,
                        DiskCheckPeriodTime,
                        WinCheckPeriodTime,
                        EventsCheckPeriodTime,
                        IISLogCheckPeriodTime,
                        NetAdapter,
                        EventsCode,
                        CpuThreshold,
                        MemoryThreshold,
                        SettingsUpdatedAt{cooldownCol}{networkThresholdCol}
                   FROM Setting
                   LIMIT 1
                   """;
                BasicInfoDTO dto;
                dto = connection.QueryFirstOrDefault<BasicInfoDTO>(query);

                // An empty Setting table yields a BasicInfo with whatever its constructor sets,
                // not the defaults applied below.
                if (dto == null)
                {
                    return new BasicInfo();
                }

                // Null columns fall back to fixed defaults, such as PeriodTime 1,
                // WinCheckPeriodTime 30, and CPU and memory 90. EventsCode "12, 34,abc,,56" splits
                // into five parts: " 34" parses because int.TryParse allows surrounding spaces,
                // while "abc" and the empty part are dropped, giving [12, 34, 56]. An
                // AlertCooldownMinutes of null, 0 or a negative number becomes 240.
                // NetworkHighThresholdKBps replaces only null, so a stored 0 stays 0.
                var info = new BasicInfo
                {
                    ProtectPath = dto.ProtectPath ?? "",
                    ReceiveMail = dto.ReceiveMail ?? "",
                    Host = dto.Host ?? "",
                    BackupPath = dto.BackupPath ?? "",
                    IsolationPath = dto.IsolationPath ?? "",
                    PeriodTime = dto.PeriodTime ?? 1,
                    DiskCheckPeriodTime = dto.DiskCheckPeriodTime ?? 1,
                    WinCheckPeriodTime = dto.WinCheckPeriodTime ?? 30,
                    EventsCheckPeriodTime = dto.EventsCheckPeriodTime ?? 24,
                    IISLogCheckPeriodTime = dto.IISLogCheckPeriodTime ?? 24,
                    NetAdapter = dto.NetAdapter ?? "",
                    EventIDs = string.IsNullOrWhiteSpace(dto.EventsCode)
                        ? Array.Empty<int>()
                        : dto.EventsCode.Split(',')
                            .Where(id => int.TryParse(id, out _))
                            .Select(int.Parse)
                            .ToArray(),
                    CpuThreshold = dto.CpuThreshold ?? 90,
                    MemoryThreshold = dto.MemoryThreshold ?? 90,
                    AlertCooldownMinutes = (dto.AlertCooldownMinutes is int _m && _m > 0) ? _m : 240,
                    NetworkHighThresholdKBps = dto.NetworkHighThresholdKBps ?? 10000,
                    SettingsUpdatedAt = dto.SettingsUpdatedAt
                };
                return info;
            }
        }

        /// <summary>
        /// The update has no WHERE clause, so every row of Setting gets the same timestamp.
        /// </summary>
        public void UpdateSettingsUpdatedAt(DateTime timestamp)
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                string query = "UPDATE Setting SET SettingsUpdatedAt = @Timestamp";
                connection.Execute(query, new { Timestamp = timestamp });
            }
        }

        /// <summary>
        /// 套用拉下來的設定到本機 Setting（ReceiveMail / CPU·Memory·磁碟·Win事件·Event Log·IIS 週期 / NetAdapter / EventsCode / 門檻）。
        /// 不動 ProtectPath / BackupPath / IsolationPath / Host（本機路徑/身分，伺服器無權覆蓋）。
        /// </summary>
        public void UpdatePulledSettings(BasicInfo info)
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // This update also touches every row. AlertCooldownMinutes and
                // NetworkHighThresholdKBps are not written here, so their stored values stay as
                // they are.
                string query = """
                    UPDATE Setting SET
                        ReceiveMail = @ReceiveMail,
                        PeriodTime = @PeriodTime,
                        DiskCheckPeriodTime = @DiskCheckPeriodTime,
                        WinCheckPeriodTime = @WinCheckPeriodTime,
                        EventsCheckPeriodTime = @EventsCheckPeriodTime,
                        IISLogCheckPeriodTime = @IISLogCheckPeriodTime,
                        NetAdapter = @NetAdapter,
                        EventsCode = @EventsCode,
                        CpuThreshold = @CpuThreshold,
                        MemoryThreshold = @MemoryThreshold
                    """;
                // EventIDs [12, 34] becomes "12,34", which GetBasicInfo parses back to the same
                // array. Null EventIDs are stored as an empty string, which reads back as an empty
                // array.
                string eventsCode = info.EventIDs != null ? string.Join(",", info.EventIDs) : "";
                connection.Execute(query, new
                {
                    info.ReceiveMail,
                    info.PeriodTime,
                    info.DiskCheckPeriodTime,
                    info.WinCheckPeriodTime,
                    info.EventsCheckPeriodTime,
                    info.IISLogCheckPeriodTime,
                    info.NetAdapter,
                    EventsCode = eventsCode,
                    info.CpuThreshold,
                    info.MemoryThreshold
                });
            }
        }
    }

    /// <summary>
    /// Nullable properties let NULL columns map without error, and so do the two optional columns
    /// when they are left out of the SELECT. GetBasicInfo replaces the nulls with defaults.
    /// </summary>
    public class BasicInfoDTO
    {
        public string ProtectPath { get; set; }
        public string ReceiveMail { get; set; }
        public string Host { get; set; }
        public string BackupPath { get; set; }
        public string IsolationPath { get; set; }
        public int? PeriodTime { get; set; }
        public int? DiskCheckPeriodTime { get; set; }
        public int? WinCheckPeriodTime { get; set; }
        public int? EventsCheckPeriodTime { get; set; }
        public int? IISLogCheckPeriodTime { get; set; }
        public string NetAdapter { get; set; }
        public string EventsCode { get; set; }
        public int? CpuThreshold { get; set; }
        public int? MemoryThreshold { get; set; }
        public int? AlertCooldownMinutes { get; set; }
        public int? NetworkHighThresholdKBps { get; set; }
        public DateTime? SettingsUpdatedAt { get; set; }
    }
}
