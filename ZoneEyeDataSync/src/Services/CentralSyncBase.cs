using Dapper;
using EvnoRio;
using EvnoRio.DataAccess;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using ZoneEyeDataSync.Models;

namespace ZoneEyeDataSync.Services;

/// <summary>
/// 各同步服務共用：X-API-Key 標頭、連線測試，以及「讀一批 → 上傳 → 中控台接受後才標記」的迴圈。
/// </summary>
public abstract class CentralSyncBase
{
    protected readonly IDatabaseProvider _dbProvider;
    protected readonly HttpClient _httpClient;
    protected readonly SyncConfigProvider _syncConfig;
    protected readonly ILogger _logger;

    protected CentralSyncBase(HttpClient httpClient, SyncConfigProvider syncConfig, ILogger logger)
    {
        _dbProvider = DatabaseFactory.CreateDatabaseProvider(Utility.DatabaseType, Utility.ConnectionString);
        _httpClient = httpClient;
        _syncConfig = syncConfig;
        _logger = logger;
        if (!string.IsNullOrEmpty(_syncConfig.ApiKey))
        {
            _httpClient.DefaultRequestHeaders.Add("X-API-Key", _syncConfig.ApiKey);
        }
    }

    public async Task<bool> TestConnectionAsync()
    {
        try
        {
            var response = await _httpClient.GetAsync($"{_syncConfig.BaseUrl}/api/DataReceive/auth-check");
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "中控台連線測試失敗");
            return false;
        }
    }

    /// <summary>
    /// 每批 BatchSize 筆，直到積壓送完。404 = 中控台尚未升級（保留本機資料、算成功）；
    /// 其他失敗保留本機資料，下一輪補傳。
    /// </summary>
    protected async Task<bool> SyncBatchesAsync<T>(string table, string endpoint, Func<int, Task<List<T>>> readBatch,
        Func<T, long> rowId, Func<List<long>, Task> markSynced)
    {
        try
        {
            int total = 0;
            while (true)
            {
                var rows = await readBatch(_syncConfig.BatchSize);
                if (rows.Count == 0) break;

                var request = new BatchSyncRequest<T>
                {
                    ApiKey = _syncConfig.ApiKey,
                    HostName = Environment.MachineName,
                    ProductSN = Utility.GetProductSN() ?? "Unknown",
                    Data = rows
                };
                var response = await _httpClient.PostAsJsonAsync($"{_syncConfig.BaseUrl}/api/DataReceive/{endpoint}", request);
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    _logger.LogWarning($"中控台沒有 {endpoint} 端點，{table} 先保留在本機，中控台升級後自動補送");
                    return true;
                }
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError($"{table} 上傳失敗，狀態碼: {response.StatusCode}");
                    return false;
                }

                await markSynced(rows.Select(rowId).ToList());
                total += rows.Count;
                if (rows.Count < _syncConfig.BatchSize) break;
            }

            if (total > 0)
            {
                _logger.LogInformation($"本輪共上傳 {total} 筆 {table}");
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"同步 {table} 過程發生錯誤");
            return false;
        }
    }

    /// <summary>
    /// 以資料列自己的 SyncStatus 欄位（0 = 未同步）記錄進度，如 WebLogSyncService；表不存在視為沒有資料。
    /// </summary>
    protected Task<bool> SyncFlaggedTableAsync<T>(string table, string key, string endpoint, Func<T, long> rowId, string filter = "")
    {
        return SyncBatchesAsync(table, endpoint,
            async batchSize =>
            {
                using var connection = _dbProvider.GetConnection();
                int exists = await connection.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@Name", new { Name = table });
                if (exists == 0) return new List<T>();
                return (await connection.QueryAsync<T>(
                    $"SELECT * FROM {table} WHERE SyncStatus = 0{filter} ORDER BY {key} LIMIT @BatchSize", new { BatchSize = batchSize })).ToList();
            },
            rowId,
            async ids =>
            {
                using var connection = _dbProvider.GetConnection();
                await connection.ExecuteAsync($"UPDATE {table} SET SyncStatus = 1 WHERE {key} IN @Ids", new { Ids = ids });
            });
    }
}
