/*
 * Uploads rows not yet sent from two local SQLite tables, the check runs and then the access-log
 * hits, to the central console in batches. SyncWebLogAsync drives each table through
 * SyncTableAsync. SyncTableAsync repeatedly calls a per-table batch method that selects rows with
 * SyncStatus 0, posts them through PostAsync and marks them with SyncStatus 1 only after the
 * console accepts them. A 404 from the console means it has no endpoint for the data yet. In that
 * case the rows stay local and the round still counts as successful.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using EvnoRio.DataAccess;
using EvnoRio;
using ZoneEyeDataSync.Models;
using ZoneEyeDataSync.Services.Interfaces;

namespace ZoneEyeDataSync.Services
{
    /// <summary>
    /// 網站異常檢查紀錄同步服務
    /// - 只負責把本機資料庫中未同步的資料補送到中控台。
    /// - 以 SyncStatus 欄位判斷哪些資料尚未上傳。
    /// - 上傳失敗時保留本機資料，下一輪自動補傳。
    /// - 中控台尚未升級（沒有端點）時保留本機資料，升級後自動補傳。
    /// </summary>
    public class WebLogSyncService : IWebLogSyncService
    {
        private readonly IDatabaseProvider _dbProvider;
        private readonly HttpClient _httpClient;
        private readonly SyncConfigProvider _syncConfig;
        private readonly ILogger<WebLogSyncService> _logger;

        // 每一輪最多同步幾批、每批最多幾筆（實際值來自 Sync:BatchSize）。
        public const int MaxBatchesPerRound = 2;
        private const int CentralNotUpgraded = -2;
        /// <summary>
        /// Static, so it is shared by every instance in the process. It makes the missing-endpoint
        /// warning appear once per run of 404s instead of on every round.
        /// </summary>
        private static bool _notFoundLogged;

        public WebLogSyncService(
            HttpClient httpClient,
            SyncConfigProvider syncConfig,
            ILogger<WebLogSyncService> logger)
        {
            // The provider is built from Utility's static database settings rather than injected.
            // Every method below opens its own connection from it.
            _dbProvider = DatabaseFactory.CreateDatabaseProvider(Utility.DatabaseType, Utility.ConnectionString);
            _httpClient = httpClient;
            _syncConfig = syncConfig;
            _logger = logger;

            string apiKey = _syncConfig.ApiKey;
            if (!string.IsNullOrEmpty(apiKey))
            {
                // Set once on the shared client, so the key header accompanies every later POST.
                // The key is also sent in each request body.
                _httpClient.DefaultRequestHeaders.Add("X-API-Key", apiKey);
            }
        }

        public async Task<bool> SyncWebLogAsync()
        {
            try
            {
                bool ok = true;

                if (TableExists("WebLogCheckRun"))
                {
                    ok = ok && await SyncTableAsync("WebLogCheckRun", SyncRunBatchAsync);
                }

                if (ok && TableExists("WebAccessLog"))
                {
                    ok = ok && await SyncTableAsync("WebAccessLog", SyncAccessLogBatchAsync);
                }

                return ok;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "同步網站紀錄過程發生錯誤");
                return false;
            }
        }

        /// <summary>
        /// 一張表一輪最多送 MaxBatchesPerRound 批（每批 _syncConfig.BatchSize 筆）。
        /// 結果值：≥0 = 本輪上傳筆數，-1 = 失敗（保留本機資料、下一輪補傳），
        /// -2 = 中控台尚未升級（保留本機資料）。
        /// </summary>
        private async Task<bool> SyncTableAsync(string table, Func<Task<int>> oneBatch)
        {
            int total = 0;
            for (int batch = 1; batch <= MaxBatchesPerRound; batch++)
            {
                // The callback returns a row count. It returns 0 when nothing is pending, -1 on
                // failure and -2 when the console lacks the endpoint. A 0 from an empty table
                // comes back before any POST, so it is never mistaken for "not upgraded".
                int result = await oneBatch();
                if (result == CentralNotUpgraded)
                {
                    // Reports success so the caller goes on to the next table, while the unsent
                    // rows stay at SyncStatus 0.
                    return true;
                }
                if (result < 0)
                {
                    return false;
                }

                total += result;
                // A short batch means the backlog is drained. For example, with BatchSize 100 and
                // 150 pending rows, the batches send 100 then 50 and stop. With 250 pending, they
                // send 100 and 100, and the remaining 50 wait for the next round.
                if (result < _syncConfig.BatchSize)
                {
                    break; // 本輪已把積壓補完
                }
            }

            if (total > 0)
            {
                _logger.LogInformation($"本輪共上傳 {total} 筆 {table}");
            }
            return true;
        }

        /// <summary>
        /// 傳回本輪上傳筆數；-1 = 失敗（保留本機資料）；-2 = 中控台未升級。
        /// </summary>
        private async Task<int> SyncRunBatchAsync()
        {
            using var connection = _dbProvider.GetConnection();
            connection.Open();

            // 為了向下相容，有這些欄位才去讀取，沒有的話用 NULL。
            bool hasRequestsColumn = ColumnExists(connection, "WebLogCheckRun", "Requests");
            var selectColumns = hasRequestsColumn
                ? "Requests, NotFound, ServerErrors"
                : "NULL AS Requests, NULL AS NotFound, NULL AS ServerErrors";

            // The interpolated text is one of the two fixed column lists above. Ordering by RunId
            // with LIMIT sends the oldest unsent rows first.
            string sql = $@"SELECT RunId AS RowId, SiteName, StartTime, EndTime, Lines, BytesRead, BytesHashed, CpuMs, LagSeconds,
                          Findings, IntegrityAlerts, {selectColumns}, Status, StopReason, Message
                   FROM WebLogCheckRun WHERE SyncStatus = 0 ORDER BY RunId LIMIT @BatchSize";

            var rows = (await connection.QueryAsync<WebLogRunSyncModel>(sql, new { _syncConfig.BatchSize })).ToList();
            if (rows.Count == 0)
            {
                return 0;
            }

            var request = new BatchWebLogRunSyncRequest
            {
                ApiKey = _syncConfig.ApiKey,
                HostName = Environment.MachineName,
                ProductSN = Utility.GetProductSN() ?? "Unknown",
                Data = rows
            };

            int uploaded = await PostAsync("weblogruns", request, "WebLogCheckRun");
            if (uploaded <= 0)
            {
                // PostAsync's 0, meaning no endpoint, becomes the -2 sentinel. Any other
                // non-success becomes -1.
                return uploaded == 0 ? CentralNotUpgraded : -1;
            }

            // Rows are marked only after the console accepted the batch, so a failed POST leaves
            // them at 0 for the next round. Dapper expands the Ids list into the IN clause.
            connection.Execute("UPDATE WebLogCheckRun SET SyncStatus = 1 WHERE RunId IN @Ids",
                new { Ids = rows.Select(r => r.RowId).ToList() });
            _logger.LogInformation($"成功上傳 {rows.Count} 筆 WebLogCheckRun");
            return rows.Count;
        }

        private async Task<int> SyncAccessLogBatchAsync()
        {
            using var connection = _dbProvider.GetConnection();
            connection.Open();

            string sql = @"SELECT Id AS RowId, RunId, SiteName, ClientIp, Signal, RuleName, Severity, HitCount, FirstTime, LastTime,
                         Sample, InScanWindow, CreateDate
                  FROM WebAccessLog WHERE SyncStatus = 0 ORDER BY Id LIMIT @BatchSize";

            var rows = (await connection.QueryAsync<WebAccessLogSyncModel>(sql, new { _syncConfig.BatchSize })).ToList();
            if (rows.Count == 0)
            {
                return 0;
            }

            var request = new BatchWebAccessLogSyncRequest
            {
                ApiKey = _syncConfig.ApiKey,
                HostName = Environment.MachineName,
                ProductSN = Utility.GetProductSN() ?? "Unknown",
                Data = rows
            };

            int uploaded = await PostAsync("webaccesslogs", request, "WebAccessLog");
            if (uploaded <= 0)
            {
                return uploaded == 0 ? CentralNotUpgraded : -1;
            }

            // Same marking step as for runs, keyed by the Id column aliased as RowId.
            connection.Execute("UPDATE WebAccessLog SET SyncStatus = 1 WHERE Id IN @Ids",
                new { Ids = rows.Select(r => r.RowId).ToList() });
            _logger.LogInformation($"成功上傳 {rows.Count} 筆 WebAccessLog");
            return rows.Count;
        }

        /// <summary>
        /// 傳回 1 = 成功、0 = 中控台沒有這個端點（版本太舊）、-1 = 失敗。
        /// </summary>
        private async Task<int> PostAsync<T>(string endpoint, T request, string table)
        {
            // The target URL is BaseUrl followed by /api/DataReceive/ and the endpoint name. The
            // request object is serialized as JSON.
            var response = await _httpClient.PostAsJsonAsync($"{_syncConfig.BaseUrl}/api/DataReceive/{endpoint}", request);
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                if (!_notFoundLogged)
                {
                    _logger.LogWarning($"中控台沒有 {endpoint} 端點（中控台版本早於 1.2），{table} 先保留在本機，中控台升級後自動補送");
                    _notFoundLogged = true;
                }
                return 0;
            }

            // Any answer other than 404 resets the flag, so a later 404 logs the warning again.
            _notFoundLogged = false;
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError($"{table} 上傳失敗，狀態碼: {response.StatusCode}");
                return -1;
            }
            return 1;
        }

        private bool TableExists(string tableName)
        {
            using var connection = _dbProvider.GetConnection();
            connection.Open();
            var count = connection.QuerySingleOrDefault<int>(
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@Name", new { Name = tableName });
            return count > 0;
        }

        private static bool ColumnExists(System.Data.IDbConnection connection, string table, string column)
        {
            var count = connection.QuerySingleOrDefault<long>(
                $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name = @column", new { column });
            return count > 0;
        }
    }
}
