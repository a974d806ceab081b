namespace ZoneEyeDataSync.Services.Interfaces;

/// <summary>
/// 主机参数下发服务接口
/// </summary>
public interface IHostSettingsPullService
{
    /// <summary>
    /// 从服务端拉取主机参数并应用到本机配置。
    /// </summary>
    Task<bool> PullAndApplyAsync();

    /// <summary>
    /// 探测端点连通性
    /// </summary>
    Task<bool> TestConnectionAsync();
}
