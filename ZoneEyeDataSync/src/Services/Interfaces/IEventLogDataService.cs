using ZoneEyeDataSync.Models;

namespace ZoneEyeDataSync.Services.Interfaces;

/// <summary>
/// 事件日志数据服务接口
/// 负责从本地数据库读取待同步的事件日志
/// </summary>
public interface IEventLogDataService
{
    /// <summary>
    /// 初始化数据库连接
    /// </summary>
    Task<bool> InitializeDatabaseAsync();

    /// <summary>
    /// 获取待同步的事件日志
    /// </summary>
    /// <param name="batchSize">批次大小</param>
    /// <returns>待同步的事件日志列表</returns>
    Task<List<EventLogSyncModel>> GetUnsyncedEventLogsAsync(int batchSize = 100);

    /// <summary>
    /// 标记日志为已同步
    /// </summary>
    /// <param name="localIds">本地日志ID列表</param>
    Task MarkAsSyncedAsync(List<long> localIds);

    /// <summary>
    /// 获取未同步的事件日志总数
    /// </summary>
    Task<int> GetUnsyncedCountAsync();
}
