namespace ZoneEyeDataSync.Services.Interfaces;

/// <summary>
/// 操作系统事件日志同步服务接口
/// </summary>
public interface IOsEventLogSyncService
{
    /// <summary>
    /// 执行操作系统事件日志同步逻辑
    /// </summary>
    /// <returns>同步是否成功</returns>
    Task<bool> SyncOsEventLogAsync();
}
