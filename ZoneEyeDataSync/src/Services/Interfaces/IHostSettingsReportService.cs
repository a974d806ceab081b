namespace ZoneEyeDataSync.Services.Interfaces;

/// <summary>
/// 主机参数上报服务接口
/// </summary>
public interface IHostSettingsReportService
{
    /// <summary>
    /// 采集本机参数并上报到服务端。
    /// </summary>
    Task<bool> ReportAsync();
}
