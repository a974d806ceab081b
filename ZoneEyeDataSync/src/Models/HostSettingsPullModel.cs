/*
 * Carries the full host settings returned by the server: check intervals, CPU and memory
 * thresholds, mail and adapter strings, per-checker enable flags and DB keyword scan options.
 * HostSettingsPullResponse wraps it with a success flag.
 */
namespace ZoneEyeDataSync.Models;

/// <summary>
/// Server GetHostSettings 回應：完整設定資料
/// </summary>
public class HostSettingsPullModel
{
    public int PeriodTime { get; set; }
    public int DiskCheckPeriodTime { get; set; }
    public int WinCheckPeriodTime { get; set; }
    public int EventsCheckPeriodTime { get; set; }
    public int IISLogCheckPeriodTime { get; set; }
    public int CpuThreshold { get; set; }
    public int MemoryThreshold { get; set; }
    public string ReceiveMail { get; set; } = string.Empty;
    public string NetAdapter { get; set; } = string.Empty;
    public string EventIDs { get; set; } = string.Empty;
    public bool WindowsCheckerEnabled { get; set; }
    public bool DiskSpaceCheckerEnabled { get; set; }
    public bool WindowsEventsCheckerEnabled { get; set; }
    public bool IISLogCheckerEnabled { get; set; }
    public bool DataSyncEnabled { get; set; }
    public bool DbKeywordCheckerEnabled { get; set; }
    public int DbKeywordCheckPeriodMinutes { get; set; }
    public string DbKeywordScanWindowStart { get; set; } = string.Empty;
    public string DbKeywordScanWindowEnd { get; set; } = string.Empty;
    public string DbKeywordRulesJson { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// GetHostSettings 的 HTTP 回應包裝
/// </summary>
public class HostSettingsPullResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// Data is nullable, so a response can hold Success with no settings at all; callers need to
    /// check both before reading any field.
    /// </summary>
    public HostSettingsPullModel? Data { get; set; }
}
