namespace ZoneEyeDataSync.Services.Interfaces;

/// <summary>
/// DB 關鍵字命中紀錄同步服務介面
/// </summary>
public interface IDbKeywordLogSyncService
{
    /// <summary>
    /// 同步 DB 關鍵字命中資料
    /// </summary>
    Task<bool> SyncDbKeywordAsync();
}
