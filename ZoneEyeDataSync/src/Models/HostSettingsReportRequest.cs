/*
 * Holds what the client reports back to the server: the same settings fields as
 * HostSettingsPullModel plus ProductSN, with the timestamp named SettingsUpdatedAt instead of
 * UpdatedAt. DbKeywordRuleSyncItem describes one keyword rule with its type, category, pattern and
 * SQL prefilter.
 */
namespace ZoneEyeDataSync.Models;

/// <summary>
/// 客戶端向 Server 回報目前已套用設定時使用
/// </summary>
public class HostSettingsReportRequest
{
    public string ProductSN { get; set; } = string.Empty;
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
    public DateTime SettingsUpdatedAt { get; set; }
}

/// <summary>
/// 單筆規則同步結構
/// </summary>
public class DbKeywordRuleSyncItem
{
    public string RuleName { get; set; } = string.Empty;

    /// <summary>
    /// Keyword / TcpPort / Domain
    /// </summary>
    public string RuleType { get; set; } = "Keyword";

    /// <summary>
    /// Category defaults to Tamper, RuleType to Keyword and IsEnabled to true, so an item built or
    /// deserialized without those values gets them rather than empty text or false.
    /// </summary>
    public string Category { get; set; } = "Tamper";
    public string Pattern { get; set; } = string.Empty;
    public string SqlPrefilter { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
}
