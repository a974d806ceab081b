namespace ZoneEyeDataSync.Services.Interfaces;

/// <summary>
/// 磁盘日志同步服务接口
/// </summary>
public interface IDiskLogSyncService
{
    /// <summary>
    /// 执行磁盘日志同步逻辑
    /// </summary>
    /// <returns>同步是否成功</returns>
    Task<bool> SyncDiskLogAsync();

    /// <summary>
    /// 测试磁盘日志API连接
    /// </summary>
    /// <returns>连接是否成功</returns>
    Task<bool> TestConnectionAsync();
}
