using ZoneEyeDataSync.Models;

namespace ZoneEyeDataSync.Services.Interfaces;

/// <summary>
/// 比較日誌本地資料服務介面
/// </summary>
public interface ICompareLogDataService
{
    /// <summary>
    /// 初始化資料庫和檢查表結構
    /// </summary>
    Task<bool> InitializeDatabaseAsync();

    /// <summary>
    /// 獲取未同步的比較日誌資料
    /// </summary>
    Task<List<CompareLogSyncModel>> GetUnsyncedCompareLogsAsync(int batchSize = 100);

    /// <summary>
    /// 標記資料為已同步
    /// </summary>
    Task MarkAsSyncedAsync(List<long> localIds);

    /// <summary>
    /// 獲取未同步資料總數
    /// </summary>
    Task<int> GetUnsyncedCountAsync();
}
