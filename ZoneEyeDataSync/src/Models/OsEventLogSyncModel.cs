/*
 * Holds one operating-system event log row: source, event number, content and creation time.
 */
namespace ZoneEyeDataSync.Models;

/// <summary>
/// 作業系統事件日誌同步模型
/// </summary>
public class OsEventLogSyncModel
{
    public long RowId { get; set; }
    public string Source { get; set; }
    public int EventNo { get; set; }
    public string Content { get; set; }
    public DateTime CreateDate { get; set; }
}
