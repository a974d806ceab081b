using Dapper;
using EvnoRio;
using EvnoRio.DataAccess;
using ZoneEyeDataSync.Models;
using ZoneEyeDataSync.Services.Interfaces;

namespace ZoneEyeDataSync.Services;

/// <summary>
/// 本機日誌表的讀取與進度記錄，與 WindowsLogSyncService 相同：進度是 SyncStatus 表中該表的最大已同步 rowid。
/// </summary>
public class RowIdLogDataService<T>
{
    private readonly IDatabaseProvider _dbProvider;
    private readonly string _table;
    private readonly string _columns;

    /// <summary>
    /// The table and columns are put directly into SQL text, not bound as parameters, so they must
    /// be fixed identifiers and expressions. Column aliases must match T's property names.
    /// </summary>
    public RowIdLogDataService(string table, string columns)
    {
        // The provider is created from global Utility settings when the object is constructed, so
        // those settings must be loaded first.
        _dbProvider = DatabaseFactory.CreateDatabaseProvider(Utility.DatabaseType, Utility.ConnectionString);
        _table = table;
        _columns = columns;
    }

    /// <summary>
    /// Any exception returns false, including a missing table. Success means only that the table
    /// could be counted.
    /// </summary>
    public async Task<bool> InitializeDatabaseAsync()
    {
        try
        {
            using var connection = _dbProvider.GetConnection();
            await connection.QuerySingleAsync<int>($"SELECT COUNT(*) FROM {_table}");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Progress is a single high-water rowid. With a stored 250 and a batch size of 100, this
    /// returns up to 100 rows from rowid 251 upward. ORDER BY rowid keeps the batch contiguous, so
    /// its largest id is a safe new boundary.
    /// </summary>
    public async Task<List<T>> GetUnsyncedAsync(int batchSize = 100)
    {
        long lastSyncId = await GetLastSyncIdAsync();
        using var connection = _dbProvider.GetConnection();
        var rows = await connection.QueryAsync<T>(
            $"SELECT rowid AS RowId, {_columns} FROM {_table} WHERE rowid > @LastSyncId ORDER BY rowid LIMIT @BatchSize",
            new { LastSyncId = lastSyncId, BatchSize = batchSize });
        return rows.ToList();
    }

    /// <summary>
    /// Only the largest id is stored, so every row at or below it counts as synced. Callers must
    /// pass a leading run of the batch in order. An empty list leaves the progress unchanged.
    /// </summary>
    public async Task MarkAsSyncedAsync(List<long> localIds)
    {
        if (!localIds.Any()) return;
        using var connection = _dbProvider.GetConnection();
        // TableName is the primary key, so INSERT OR REPLACE keeps one progress row per table.
        // LastSyncTime is local time stored as text.
        await connection.ExecuteAsync(
            "INSERT OR REPLACE INTO SyncStatus (TableName, LastSyncId, LastSyncTime) VALUES (@TableName, @MaxId, @SyncTime)",
            new { TableName = _table, MaxId = localIds.Max(), SyncTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
    }

    public async Task<int> GetUnsyncedCountAsync()
    {
        long lastSyncId = await GetLastSyncIdAsync();
        using var connection = _dbProvider.GetConnection();
        return await connection.QuerySingleAsync<int>($"SELECT COUNT(*) FROM {_table} WHERE rowid > @LastSyncId", new { LastSyncId = lastSyncId });
    }

    private async Task<long> GetLastSyncIdAsync()
    {
        using var connection = _dbProvider.GetConnection();
        // The CREATE runs on every call, so with a fresh database the lookup finds no row and
        // returns 0, and every row counts as unsynced.
        await connection.ExecuteAsync("CREATE TABLE IF NOT EXISTS SyncStatus (TableName TEXT PRIMARY KEY, LastSyncId INTEGER, LastSyncTime TEXT)");
        return await connection.QuerySingleOrDefaultAsync<long?>(
            "SELECT LastSyncId FROM SyncStatus WHERE TableName = @TableName", new { TableName = _table }) ?? 0;
    }
}

public class EventLogDataService() : RowIdLogDataService<EventLogSyncModel>("EventLog", "CAST(No AS INTEGER) AS EventNo, Content, CreateDate"), IEventLogDataService
{
    public Task<List<EventLogSyncModel>> GetUnsyncedEventLogsAsync(int batchSize = 100) => GetUnsyncedAsync(batchSize);
}

public class DiskLogDataService() : RowIdLogDataService<DiskLogSyncModel>("DisksLog",
    "Subject AS DriveName, AvailableSpace AS AvailableSpaceMB, Status AS IsSpaceEnough, CreateDate"), IDiskLogDataService
{
    public Task<List<DiskLogSyncModel>> GetUnsyncedDiskLogsAsync(int batchSize = 100) => GetUnsyncedAsync(batchSize);
}

public class CompareLogDataService() : RowIdLogDataService<CompareLogSyncModel>("CompareLog",
    "Folder, FilePath, FileName, ErrType, LogType, CreateDate"), ICompareLogDataService
{
    public Task<List<CompareLogSyncModel>> GetUnsyncedCompareLogsAsync(int batchSize = 100) => GetUnsyncedAsync(batchSize);
}
