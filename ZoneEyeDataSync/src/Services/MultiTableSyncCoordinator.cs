/*
 * Runs one synchronization pass over nine log tables in a fixed order: WindowsLog, EventLog,
 * DiskLog, CompareLog, DbKeyword, ActionLog, SysLog, OsEventLog, WebLog. Each step is awaited
 * before the next starts, so the steps never run concurrently. Every step turns an exception into
 * a logged false, so one failing table never stops the later ones. ExecuteFullSyncAsync returns
 * true only when all nine steps return true. GetSyncStatusSummaryAsync reads unsynced counts from
 * the EventLog and DiskLog data services only, and reports -1 counts with the error text if a read
 * throws.
 */
using Microsoft.Extensions.Logging;
using ZoneEyeDataSync.Services.Interfaces;

namespace ZoneEyeDataSync.Services
{
    /// <summary>
    /// 多表同步協調服務
    /// </summary>
    public class MultiTableSyncCoordinator
    {
        /// <summary>
        /// Each sync service does one table's work for ExecuteFullSyncAsync; the two data services
        /// below are used only by GetSyncStatusSummaryAsync for counts.
        /// </summary>
        private readonly IDataSyncService _dataSyncService;
        private readonly IEventLogSyncService _eventLogSyncService;
        private readonly IEventLogDataService _eventLogDataService;
        private readonly IDiskLogSyncService _diskLogSyncService;
        private readonly IDiskLogDataService _diskLogDataService;
        private readonly ICompareLogSyncService _compareLogSyncService;
        private readonly IDbKeywordLogSyncService _dbKeywordLogSyncService;
        private readonly IActionLogSyncService _actionLogSyncService;
        private readonly ISysLogSyncService _sysLogSyncService;
        private readonly IOsEventLogSyncService _osEventLogSyncService;
        private readonly IWebLogSyncService _webLogSyncService;
        private readonly ILogger<MultiTableSyncCoordinator> _logger;

        public MultiTableSyncCoordinator(
            IDataSyncService dataSyncService,
            IEventLogSyncService eventLogSyncService,
            IEventLogDataService eventLogDataService,
            IDiskLogSyncService diskLogSyncService,
            IDiskLogDataService diskLogDataService,
            ICompareLogSyncService compareLogSyncService,
            IDbKeywordLogSyncService dbKeywordLogSyncService,
            IActionLogSyncService actionLogSyncService,
            ISysLogSyncService sysLogSyncService,
            IOsEventLogSyncService osEventLogSyncService,
            IWebLogSyncService webLogSyncService,
            ILogger<MultiTableSyncCoordinator> logger)
        {
            _dataSyncService = dataSyncService;
            _eventLogSyncService = eventLogSyncService;
            _eventLogDataService = eventLogDataService;
            _diskLogSyncService = diskLogSyncService;
            _diskLogDataService = diskLogDataService;
            _compareLogSyncService = compareLogSyncService;
            _dbKeywordLogSyncService = dbKeywordLogSyncService;
            _actionLogSyncService = actionLogSyncService;
            _sysLogSyncService = sysLogSyncService;
            _osEventLogSyncService = osEventLogSyncService;
            _webLogSyncService = webLogSyncService;
            _logger = logger;
        }

        /// <summary>
        /// 執行完整的多表同步
        /// </summary>
        public async Task<bool> ExecuteFullSyncAsync()
        {
            _logger.LogInformation("開始執行多資料表同步作業");
            
            // Both flags are overwritten by their steps before they are read; they are declared
            // outside the try but used only inside it.
            bool windowsLogSuccess = true;
            bool eventLogSuccess = true;
            
            // Every step below catches its own exceptions, so this outer catch is reached only by
            // a failure outside those calls, such as in logging. It then returns false without the
            // per-table summary.
            try
            {
                _logger.LogInformation("執行 WindowsLog 同步...");
                // This call catches inline, so an exception here counts as a failure
                // instead of skipping the later steps.
                try
                {
                    windowsLogSuccess = await _dataSyncService.SyncDataAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "WindowsLog 同步過程中發生錯誤");
                    windowsLogSuccess = false;
                }
                
                if (windowsLogSuccess)
                {
                    _logger.LogInformation("✅ WindowsLog 同步完成");
                }
                else
                {
                    _logger.LogWarning("⚠️ WindowsLog 同步失敗");
                }

                _logger.LogInformation("執行 EventLog 同步...");
                // The wrapper catches and logs, so a throw from the EventLog service shows up here
                // as false and the DiskLog step still runs.
                eventLogSuccess = await SyncEventLogAsync();
                
                if (eventLogSuccess)
                {
                    _logger.LogInformation("✅ EventLog 同步完成");
                }
                else
                {
                    _logger.LogWarning("⚠️ EventLog 同步失敗");
                }

                // === DiskLog ===
                _logger.LogInformation("執行 DiskLog 同步...");
                // Third step; a false here is only logged and folded into the final result.
                var diskLogSuccess = await SyncDiskLogAsync();
                if (diskLogSuccess)
                    _logger.LogInformation("✅ DiskLog 同步完成");
                else
                    _logger.LogWarning("⚠️ DiskLog 同步失敗");

                // === CompareLog ===
                _logger.LogInformation("執行 CompareLog 同步...");
                // Fourth step; runs whatever DiskLog returned.
                var compareLogSuccess = await SyncCompareLogAsync();
                if (compareLogSuccess)
                    _logger.LogInformation("✅ CompareLog 同步完成");
                else
                    _logger.LogWarning("⚠️ CompareLog 同步失敗");

                // === DbKeywordLog ===
                _logger.LogInformation("執行 DbKeyword 同步...");
                // Fifth step; same catch-and-continue shape as the others.
                var dbKeywordSuccess = await SyncDbKeywordAsync();
                if (dbKeywordSuccess)
                    _logger.LogInformation("✅ DbKeyword 同步完成");
else
                    _logger.LogWarning("⚠️ DbKeyword 同步失敗");

                // === ActionLog ===
                _logger.LogInformation("執行 ActionLog 同步...");
                // Sixth step.
                var actionLogSuccess = await SyncActionLogAsync();
                if (actionLogSuccess)
                    _logger.LogInformation("✅ ActionLog 同步完成");
                else
                    _logger.LogWarning("⚠️ ActionLog 同步失敗");

                // === SysLog ===
                _logger.LogInformation("執行 SysLog 同步...");
                // Seventh step.
                var sysLogSuccess = await SyncSysLogAsync();
                if (sysLogSuccess)
                    _logger.LogInformation("✅ SysLog 同步完成");
                else
                    _logger.LogWarning("⚠️ SysLog 同步失敗");

                // === OsEventLog ===
                _logger.LogInformation("執行 OsEventLog 同步...");
                // Eighth step; only WebLog runs after it.
                var osEventLogSuccess = await SyncOsEventLogAsync();
                if (osEventLogSuccess)
                    _logger.LogInformation("✅ OsEventLog 同步完成");
                else
                    _logger.LogWarning("⚠️ OsEventLog 同步失敗");
                
                // === WebLog ===
                _logger.LogInformation("執行網站紀錄同步...");
                // WebLog has no private wrapper; the inline try/catch gives it the same rule as
                // the other steps, with an exception logged and counted as false.
                bool webLogSuccess;
                try
                {
                    webLogSuccess = await _webLogSyncService.SyncWebLogAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "網站紀錄同步過程中發生錯誤");
                    webLogSuccess = false;
                }
                
                if (webLogSuccess)
                {
                    _logger.LogInformation("✅ 網站紀錄同步完成");
                }
                else
                {
                    _logger.LogWarning("⚠️ 網站紀錄同步失敗");
                }
                
                // 檢查整體同步結果
                var overallSuccess = windowsLogSuccess && eventLogSuccess && diskLogSuccess && 
                                     compareLogSuccess && dbKeywordSuccess && actionLogSuccess && 
                                     sysLogSuccess && osEventLogSuccess && webLogSuccess;

                // A single false among the nine fails the whole pass. For example, if only DiskLog
                // fails, the method returns false and the warning below marks DiskLog as failed
                // and the other eight as succeeded.
                if (overallSuccess)
                {
                    _logger.LogInformation("🎉 所有資料表同步成功");
                    return true;
                }
                else
                {
                    // Lists every table's result, not just the failed ones, so one log line shows
                    // the whole pass.
                    _logger.LogWarning($"部分資料表同步失敗 - WindowsLog: {(windowsLogSuccess ? "成功" : "失敗")}, EventLog: {(eventLogSuccess ? "成功" : "失敗")}, DiskLog: {(diskLogSuccess ? "成功" : "失敗")}, CompareLog: {(compareLogSuccess ? "成功" : "失敗")}, DbKeyword: {(dbKeywordSuccess ? "成功" : "失敗")}, ActionLog: {(actionLogSuccess ? "成功" : "失敗")}, SysLog: {(sysLogSuccess ? "成功" : "失敗")}, OsEventLog: {(osEventLogSuccess ? "成功" : "失敗")}, WebLog: {(webLogSuccess ? "成功" : "失敗")}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "多資料表同步過程中發生錯誤");
                return false;
            }
        }

        /// <summary>
        /// 同步 EventLog 表
        /// </summary>
        private async Task<bool> SyncEventLogAsync()
        {
            // Converts a thrown exception into a logged false so ExecuteFullSyncAsync moves on to
            // the next table; the wrappers below repeat this shape for their own services.
            try
            {
                return await _eventLogSyncService.SyncEventLogAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "EventLog 同步過程中發生錯誤");
                return false;
            }
        }

        /// <summary>
        /// 同步 DiskLog 表
        /// </summary>
        private async Task<bool> SyncDiskLogAsync()
        {
            // Same catch-and-false wrapper, for the DiskLog sync service.
            try
            {
                return await _diskLogSyncService.SyncDiskLogAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DiskLog 同步過程中發生錯誤");
                return false;
            }
        }

        /// <summary>
        /// 同步 CompareLog 表
        /// </summary>
        private async Task<bool> SyncCompareLogAsync()
        {
            // Same wrapper, for the CompareLog sync service.
            try
            {
                return await _compareLogSyncService.SyncCompareLogAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CompareLog 同步過程中發生錯誤");
                return false;
            }
        }

        /// <summary>
        /// 同步 DbKeyword 表
        /// </summary>
        private async Task<bool> SyncDbKeywordAsync()
        {
            // Same wrapper, for the DbKeyword log sync service.
            try
            {
                return await _dbKeywordLogSyncService.SyncDbKeywordAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DbKeyword 同步過程中發生錯誤");
                return false;
            }
        }

        /// <summary>
        /// 同步 ActionLog 表
        /// </summary>
        private async Task<bool> SyncActionLogAsync()
        {
            // Same wrapper, for the ActionLog sync service.
            try
            {
                return await _actionLogSyncService.SyncActionLogAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ActionLog 同步過程中發生錯誤");
                return false;
            }
        }

        /// <summary>
        /// 同步 SysLog 表
        /// </summary>
        private async Task<bool> SyncSysLogAsync()
        {
            // Same wrapper, for the SysLog sync service.
            try
            {
                return await _sysLogSyncService.SyncSysLogAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SysLog 同步過程中發生錯誤");
                return false;
            }
        }

        /// <summary>
        /// 同步 OsEventLog 表
        /// </summary>
        private async Task<bool> SyncOsEventLogAsync()
        {
            // Same wrapper, for the OsEventLog sync service.
            try
            {
                return await _osEventLogSyncService.SyncOsEventLogAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "OsEventLog 同步過程中發生錯誤");
                return false;
            }
        }


        /// <summary>
        /// 取得同步狀態摘要
        /// </summary>
        public async Task<SyncStatusSummary> GetSyncStatusSummaryAsync()
        {
            // The two counts are read one after the other. If the EventLog count throws, the
            // DiskLog count is never read and the error result below is returned instead.
            try
            {
                // 取得 EventLog 統計
                var eventLogUnsyncedCount = await _eventLogDataService.GetUnsyncedCountAsync();
                
                // 取得 DiskLog 統計
                var diskLogUnsyncedCount = await _diskLogDataService.GetUnsyncedCountAsync();
                
                // Fixed at 0 and not read from any service, so TotalUnsyncedCount reflects only
                // the EventLog and DiskLog counts. For example, 5 and 3 give a total of 8.
                var windowsLogUnsyncedCount = 0;
                
                // LastCheckTime is the local clock time of this call, not the time of the last
                // sync.
                return new SyncStatusSummary
                {
                    WindowsLogUnsyncedCount = windowsLogUnsyncedCount,
                    EventLogUnsyncedCount = eventLogUnsyncedCount,
                    DiskLogUnsyncedCount = diskLogUnsyncedCount,
                    LastCheckTime = DateTime.Now
                };
            }
            catch (Exception ex)
            {
                // Errors are not rethrown; the caller gets the error result below instead.
                _logger.LogError(ex, "取得同步狀態摘要時發生錯誤");
                // -1 marks each count as unknown. TotalUnsyncedCount then comes out as -3, and
                // HasError is true whenever the exception message is non-empty.
                return new SyncStatusSummary
                {
                    WindowsLogUnsyncedCount = -1,
                    EventLogUnsyncedCount = -1,
                    DiskLogUnsyncedCount = -1,
                    LastCheckTime = DateTime.Now,
                    ErrorMessage = ex.Message
                };
            }
        }
    }

    /// <summary>
    /// 同步狀態摘要
    /// </summary>
    public class SyncStatusSummary
    {
        /// <summary>
        /// WindowsLog 未同步記錄數
        /// </summary>
        public int WindowsLogUnsyncedCount { get; set; }

        /// <summary>
        /// EventLog 未同步記錄數
        /// </summary>
        public int EventLogUnsyncedCount { get; set; }

        /// <summary>
        /// DiskLog 未同步記錄數
        /// </summary>
        public int DiskLogUnsyncedCount { get; set; }

        /// <summary>
        /// 最後檢查時間
        /// </summary>
        public DateTime LastCheckTime { get; set; }

        /// <summary>
        /// 錯誤訊息
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// 是否有錯誤
        /// </summary>
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

        /// <summary>
        /// 總未同步記錄數
        /// </summary>
        public int TotalUnsyncedCount => WindowsLogUnsyncedCount + EventLogUnsyncedCount + DiskLogUnsyncedCount;
    }
}
