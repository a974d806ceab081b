/*
 * Holds one event log row with its content text, event number and creation time.
 */
namespace ZoneEyeDataSync.Models;

/// <summary>
/// 事件日誌同步模型
/// </summary>
public class EventLogSyncModel
{
    public long RowId { get; set; }
    public string Content { get; set; } = string.Empty;
    public int EventNo { get; set; }
    public DateTime CreateDate { get; set; }
}
