namespace ZoneEyeDataSync.Services.Interfaces;

/// <summary>
/// 比較日誌同步服務介面
/// </summary>
public interface ICompareLogSyncService
{
    /// <summary>
    /// 同步比較日誌
    /// </summary>
    Task<bool> SyncCompareLogAsync();

    /// <summary>
    /// 檢查 API 連線
    /// </summary>
    Task<bool> TestConnectionAsync();
}
