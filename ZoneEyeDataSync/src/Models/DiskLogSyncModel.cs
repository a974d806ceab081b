/*
 * Holds one disk log row: drive name, available space in megabytes, whether space is enough, and
 * creation time.
 */
namespace ZoneEyeDataSync.Models;

/// <summary>
/// 磁碟日誌同步模型
/// </summary>
public class DiskLogSyncModel
{
    public long RowId { get; set; }
    public string DriveName { get; set; } = string.Empty;
    public long AvailableSpaceMB { get; set; }
    public bool IsSpaceEnough { get; set; }
    public DateTime CreateDate { get; set; }
}
