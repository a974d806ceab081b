namespace ZoneEyeDataSync.Services.Interfaces;

/// <summary>
/// 系统日志同步服务接口
/// </summary>
public interface ISysLogSyncService
{
    /// <summary>
    /// 执行系统日志同步逻辑
    /// </summary>
    /// <returns>同步是否成功</returns>
    Task<bool> SyncSysLogAsync();
}
