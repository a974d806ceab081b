namespace ZoneEyeDataSync.Services.Interfaces;

/// <summary>
/// Web日志同步服务接口
/// </summary>
public interface IWebLogSyncService
{
    /// <summary>
    /// 执行Web日志同步逻辑
    /// </summary>
    /// <returns>同步是否成功</returns>
    Task<bool> SyncWebLogAsync();
}
