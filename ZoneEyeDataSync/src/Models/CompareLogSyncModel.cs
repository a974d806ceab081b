namespace ZoneEyeDataSync.Models;

/// <summary>
/// 比對異常日誌同步模型（對應本機 CompareLog）
/// </summary>
public class CompareLogSyncModel
{
    public long RowId { get; set; }
    public string Folder { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string ErrType { get; set; } = string.Empty;
    public int LogType { get; set; }
    public DateTime CreateDate { get; set; }
}
