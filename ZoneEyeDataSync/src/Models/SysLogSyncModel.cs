/*
 * Holds one system log row: folder, file count, match-fail count, optional time cost, log type and
 * creation time.
 */
namespace ZoneEyeDataSync.Models;

/// <summary>
/// 系統日誌同步模型
/// </summary>
public class SysLogSyncModel
{
    public long RowId { get; set; }
    public string Folder { get; set; }
    public int FileCount { get; set; }
    public int MatchFail { get; set; }
    public double? TimeCost { get; set; }
    public int LogType { get; set; }
    public DateTime CreateDate { get; set; }
}
