namespace ZoneEyeDataSync.Services.Interfaces;

/// <summary>
/// Action 日誌同步服務介面
/// </summary>
public interface IActionLogSyncService
{
    /// <summary>
    /// 同步 Action 日誌
    /// </summary>
    /// <returns>是否有同步資料</returns>
    Task<bool> SyncActionLogAsync();
}
