/*
 * Holds one WindowsLog row as WindowsLogSyncService reads it; Dapper fills each property from the
 * same-named column, with RowId taken from the SQLite rowid.
 */
namespace ZoneEyeDataSync.Models;

/// <summary>
/// Windows 日誌同步模型
/// </summary>
public class WindowsLogSyncModel
{
    public long RowId { get; set; }
    public string Subject { get; set; } = string.Empty;
    public float CPU { get; set; }
    public float Memory { get; set; }
    public float NetworkSent { get; set; }
    public float NetworkReceived { get; set; }
    public DateTime CreateDate { get; set; }
}
