namespace ZoneEyeDataSync.Services.Interfaces;

/// <summary>
/// 事件日志同步服务接口
/// </summary>
public interface IEventLogSyncService
{
    /// <summary>
    /// 执行事件日志同步逻辑
    /// </summary>
    /// <returns>同步是否成功</returns>
    Task<bool> SyncEventLogAsync();

    /// <summary>
    /// 测试事件日志API连接
    /// </summary>
    /// <returns>连接是否成功</returns>
    Task<bool> TestConnectionAsync();
}
