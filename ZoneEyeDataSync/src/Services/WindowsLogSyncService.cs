/*
 * Tracks which rows of the local SQLite WindowsLog table are marked as synced, using a per-table
 * cursor kept in a SyncStatus table. InitializeDatabaseAsync checks the connection and adds any of
 * the six required columns that are missing. GetUnsyncedLogsAsync and GetUnsyncedCountAsync read
 * rows whose rowid exceeds the stored LastSyncId, and MarkAsSyncedAsync moves that cursor to the
 * largest id it is given. SyncStatus is created only inside GetLastSyncIdAsync, so on a fresh
 * database one of the read methods must run before MarkAsSyncedAsync.
 */
using Dapper;
using EvnoRio.DataAccess;
using EvnoRio;
using Microsoft.Extensions.Logging;
using System.Data;
using ZoneEyeDataSync.Models;
using ZoneEyeDataSync.Services.Interfaces;

namespace ZoneEyeDataSync.Services;

public class WindowsLogSyncService : ILocalDataService
{
    private readonly IDatabaseProvider _dbProvider;
    private readonly ILogger<WindowsLogSyncService> _logger;

    public WindowsLogSyncService(ILogger<WindowsLogSyncService> logger)
    {
        // The provider is built once from the static Utility settings; the methods below never
        // share a connection but each asks this provider for a new one.
        _dbProvider = DatabaseFactory.CreateDatabaseProvider(Utility.DatabaseType, Utility.ConnectionString);
        _logger = logger;
    }

    /// <summary>
    /// 初始化資料庫和檢查表結構
    /// </summary>
    public async Task<bool> InitializeDatabaseAsync()
    {
        try
        {
            _logger.LogInformation("開始資料庫連線和初始化檢查");

            // 測試連線
            using var connection = _dbProvider.GetConnection();
            connection.Open();
            _logger.LogInformation("✅ 資料庫連線成功");

            // 檢查表結構
            await CheckTableStructureAsync(connection);

            // 檢查現有資料數量
            var localCount = await connection.QuerySingleAsync<int>("SELECT COUNT(*) FROM WindowsLog");
            _logger.LogInformation($"WindowsLog 現有資料筆數: {localCount}");

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "資料庫初始化失敗");
            return false;
        }
    }

    /// <summary>
    /// 檢查表結構是否符合需求
    /// </summary>
    private async Task CheckTableStructureAsync(IDbConnection connection)
    {
        _logger.LogInformation("檢查 WindowsLog 表結構");

        // 獲取表結構資訊（SQLite）
        var columns = await connection.QueryAsync(
            "PRAGMA table_info(WindowsLog)");

        _logger.LogInformation("WindowsLog 表欄位結構:");
        var columnNames = new List<string>();
        foreach (var column in columns)
        {
            var columnInfo = (IDictionary<string, object>)column;
            string name = columnInfo["name"].ToString();
            string type = columnInfo["type"].ToString();
            columnNames.Add(name);

            _logger.LogInformation($"  - {name}: {type}");
        }

        // 檢查是否有必要的欄位
        var requiredFields = new[] { "Subject", "CPU", "Memory", "NetworkSent", "NetworkReceived", "CreateDate" };

        // Matching ignores case, so an existing column named cpu satisfies CPU and is not added
        // again; only names absent in every casing reach AddMissingColumnsAsync.
        var missingFields = requiredFields.Where(field =>
            !columnNames.Contains(field, StringComparer.OrdinalIgnoreCase)).ToList();

        if (missingFields.Any())
        {
            _logger.LogWarning($"缺少必要欄位: {string.Join(", ", missingFields)}");
            await AddMissingColumnsAsync(connection, missingFields);
        }
        else
        {
            _logger.LogInformation("✅ 所有必要欄位都存在");
        }
    }

    /// <summary>
    /// 新增缺少的欄位
    /// </summary>
    private async Task AddMissingColumnsAsync(IDbConnection connection, List<string> missingFields)
    {
        foreach (var field in missingFields)
        {
            try
            {
                // Each required name maps to its own ALTER statement; the null arm is reached only
                // by a name outside the six in requiredFields.
                string? sql = field switch
                {
                    "Subject" => "ALTER TABLE WindowsLog ADD COLUMN Subject TEXT",
                    "CPU" => "ALTER TABLE WindowsLog ADD COLUMN CPU REAL",
                    "Memory" => "ALTER TABLE WindowsLog ADD COLUMN Memory REAL",
                    "NetworkSent" => "ALTER TABLE WindowsLog ADD COLUMN NetworkSent REAL",
                    "NetworkReceived" => "ALTER TABLE WindowsLog ADD COLUMN NetworkReceived REAL",
                    "CreateDate" => "ALTER TABLE WindowsLog ADD COLUMN CreateDate TEXT",
                    _ => null
                };

                if (sql != null)
                {
                    await connection.ExecuteAsync(sql);
                    _logger.LogInformation($"✅ 已新增欄位: {field}");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged per column and not rethrown, so the remaining columns are
                // still tried and CheckTableStructureAsync returns normally.
                _logger.LogError(ex, $"新增欄位 {field} 失敗");
            }
        }
    }

    /// <summary>
    /// 插入測試資料
    /// </summary>
    private async Task InsertTestDataAsync(IDbConnection connection)
    {
        _logger.LogInformation("插入測試資料到 WindowsLog 表");

        var testData = new[]
        {
        new { Subject = "系統監控-伺服器1", CPU = 35.5f, Memory = 62.3f, NetworkSent = 1024.0f, NetworkReceived = 2048.5f, CreateDate = "2025-01-23 10:00:00" },
        new { Subject = "系統監控-伺服器1", CPU = 42.1f, Memory = 68.7f, NetworkSent = 1156.2f, NetworkReceived = 2234.8f, CreateDate = "2025-01-23 10:05:00" },
        new { Subject = "系統監控-伺服器1", CPU = 38.9f, Memory = 65.1f, NetworkSent = 1089.4f, NetworkReceived = 2156.3f, CreateDate = "2025-01-23 10:10:00" }
    };

        var insertSql = @"
                INSERT INTO WindowsLog (Subject, CPU, Memory, NetworkSent, NetworkReceived, CreateDate) 
                VALUES (@Subject, @CPU, @Memory, @NetworkSent, @NetworkReceived, @CreateDate)";

        int insertedCount = 0;
        foreach (var data in testData)
        {
            try
            {
                await connection.ExecuteAsync(insertSql, data);
                insertedCount++;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"插入測試資料失敗: {data.Subject}");
            }
        }

        _logger.LogInformation($"✅ 成功插入 {insertedCount} 筆測試資料");

        var totalCount = await connection.QuerySingleAsync<int>("SELECT COUNT(*) FROM WindowsLog");
        _logger.LogInformation($"WindowsLog 總資料筆數: {totalCount}");
    }

    public async Task<List<WindowsLogSyncModel>> GetUnsyncedLogsAsync(int batchSize = 100)
    {
        // The connection is disposed in finally, so it is released whether the query succeeds or
        // throws.
        var connection = _dbProvider.GetConnection();
        try
        {
            connection.Open();

            var sql = @"
                SELECT 
                    rowid as RowId,
                    Subject,
                    CPU,
                    Memory,
                    NetworkSent,
                    NetworkReceived,
                    CreateDate
                FROM WindowsLog
                WHERE rowid > @LastSyncId
                ORDER BY rowid
                LIMIT @BatchSize";

            // 獲取最後同步的 ID
            var lastSyncId = await GetLastSyncIdAsync();

            // The cursor comes from GetLastSyncIdAsync on a separate connection. With a stored
            // LastSyncId of 40 and batchSize 100, this returns at most 100 rows with rowid 41 or
            // higher, in rowid order, and an empty list when nothing is newer.
            var logs = await connection.QueryAsync<WindowsLogSyncModel>(sql, new { LastSyncId = lastSyncId, BatchSize = batchSize });
            return logs.ToList();
        }
        finally
        {
            connection?.Dispose();
        }
    }

    public async Task MarkAsSyncedAsync(List<long> localIds)
    {
        // An empty list returns before any connection is opened, leaving the cursor unchanged.
        if (!localIds.Any()) return;

        var connection = _dbProvider.GetConnection();
        try
        {
            connection.Open();

            // 更新最後同步的 ID
            var maxId = localIds.Max();
            
            // Only the largest id is stored, and TableName is the primary key, so the WindowsLog
            // row is replaced rather than duplicated. For ids [41, 42, 45] the cursor becomes 45,
            // and later reads skip every rowid up to 45, including 43 and 44 even though they were
            // not in the list. SyncTime is local time written as text.
            await connection.ExecuteAsync(@"
                INSERT OR REPLACE INTO SyncStatus (TableName, LastSyncId, LastSyncTime)
                VALUES ('WindowsLog', @MaxId, @SyncTime)",
                new { MaxId = maxId, SyncTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });

            _logger.LogInformation($"已標記 {localIds.Count} 筆 WindowsLog 記錄為已同步，最大 RowId: {maxId}");
        }
        finally
        {
            connection?.Dispose();
        }
    }

    public async Task<int> GetUnsyncedCountAsync()
    {
        var connection = _dbProvider.GetConnection();
        try
        {
            connection.Open();

            // 獲取最後同步的 ID
            var lastSyncId = await GetLastSyncIdAsync();

            // Uses the same rowid-above-cursor condition as GetUnsyncedLogsAsync, so it counts the
            // rows that those batches page through.
            var totalCount = await connection.QuerySingleAsync<int>(
                "SELECT COUNT(*) FROM WindowsLog WHERE rowid > @LastSyncId",
                new { LastSyncId = lastSyncId });

            return totalCount;
        }
        finally
        {
            connection?.Dispose();
        }
    }

    private async Task<long> GetLastSyncIdAsync()
    {
        var connection = _dbProvider.GetConnection();
        try
        {
            connection.Open();
            
            // 確保 SyncStatus 表存在
            await connection.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS SyncStatus (
                    TableName TEXT PRIMARY KEY,
                    LastSyncId INTEGER,
                    LastSyncTime TEXT
                )");

            // QuerySingleOrDefaultAsync gives null when SyncStatus has no WindowsLog row yet; the
            // fallback of 0 then lets every positive rowid qualify, so callers read from the first
            // row.
            var lastSyncId = await connection.QuerySingleOrDefaultAsync<long?>(
                "SELECT LastSyncId FROM SyncStatus WHERE TableName = 'WindowsLog'");
            
            return lastSyncId ?? 0;
        }
        finally
        {
            connection?.Dispose();
        }
    }
}
