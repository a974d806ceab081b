namespace ZoneEyeDataSync.Services.Interfaces;

/// <summary>
/// 資料同步服務介面
/// </summary>
public interface IDataSyncService
{
    /// <summary>
    /// 執行完整的資料同步
    /// </summary>
    Task<bool> SyncDataAsync();

    /// <summary>
    /// 檢查 API 連線
    /// </summary>
    Task<bool> TestConnectionAsync();
}
