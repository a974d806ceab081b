/*
 * Holds one hit record for a site and client IP, with its signal, rule and severity, and a hit
 * count spanning FirstTime to LastTime.
 */
namespace ZoneEyeDataSync.Models;

/// <summary>
/// Web Access Log 命中紀錄同步模型（對應本機 WebAccessLog）
/// </summary>
public class WebAccessLogSyncModel
{
    public long RowId { get; set; }
    public long RunId { get; set; }
    public string SiteName { get; set; } = string.Empty;
    public string ClientIp { get; set; } = string.Empty;
    public string Signal { get; set; } = string.Empty;
    public string RuleName { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public long HitCount { get; set; }
    public DateTime FirstTime { get; set; }
    public DateTime LastTime { get; set; }
    /// <summary>
    /// Sample is nullable, so a record may carry no example text.
    /// </summary>
    public string? Sample { get; set; }
    public bool InScanWindow { get; set; }
    public DateTime CreateDate { get; set; }
}
