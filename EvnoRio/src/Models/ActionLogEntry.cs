/*
 * Mutable record of one logged action. It holds batch and device identifiers, service, action,
 * target, result, timing, error details, creation time and a sync status, with no logic.
 */
namespace EvnoRio.Models;

public class ActionLogEntry
{
    public long ActionId { get; set; }
    public string BatchId { get; set; } = "";
    public string DeviceID { get; set; } = "";
    public string Service { get; set; } = "";
    public string Action { get; set; } = "";
    public string Target { get; set; }
    public int? ItemCount { get; set; }
    public string Result { get; set; } = "";
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public long? DurationMs { get; set; }
    public string ErrorCode { get; set; }
    public string Message { get; set; }
    public DateTime CreateDate { get; set; }
    public int SyncStatus { get; set; }
}
