using EvnoRio.Repositories;

namespace ZoneEyeDataSync.Services;

/// <summary>
/// 中央同步設定（SyncSetting 表）；每一輪同步建立一次，所以介面上的修改下一輪就生效。
/// </summary>
public class SyncConfigProvider
{
    public SyncConfigProvider()
    {
        var setting = new SyncSettingRepository().GetSyncSetting() ?? new SyncSetting();
        // Whitespace is trimmed first and then every trailing slash, so " a/b// " becomes "a/b".
        BaseUrl = (setting.ApiUrl ?? "").Trim().TrimEnd('/');
        ApiKey = setting.ApiKey ?? "";
        BatchSize = setting.BatchSize;
        IntervalMinutes = setting.IntervalMinutes;
    }

    public string BaseUrl { get; }
    public string ApiKey { get; }
    public int BatchSize { get; }
    public int IntervalMinutes { get; }
    /// <summary>
    /// Only the URL and key are checked. A BatchSize or IntervalMinutes of zero still counts as
    /// configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(ApiKey);
}
