/*
 * Holds the counters of one processing run for a site: status, start and end time, lines and bytes
 * read and hashed, CPU time, lag and finding counts.
 */
namespace ZoneEyeDataSync.Models;

/// <summary>
/// Web Access Log 每次來源處理紀錄同步模型（對應本機 WebLogRun）
/// </summary>
public class WebLogRunSyncModel
{
    public long RowId { get; set; }
    public string SiteName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public long Lines { get; set; }
    public long BytesRead { get; set; }
    public long BytesHashed { get; set; }
    public long CpuMs { get; set; }
    public long LagSeconds { get; set; }
    public int Findings { get; set; }
    public int IntegrityAlerts { get; set; }
    /// <summary>
    /// These three counters and the two text fields below are nullable, so a run can report no
    /// value instead of zero.
    /// </summary>
    public long? Requests { get; set; }
    public long? NotFound { get; set; }
    public long? ServerErrors { get; set; }
    public string? StopReason { get; set; }
    public string? Message { get; set; }
}
