namespace EvnoRio.WebLog;

/// <summary>
/// 網站執行記錄日誌檔的異常類別。
/// </summary>
public enum WebLogIssueKind
{
    /// <summary>
    /// 檔案被截短。
    /// </summary>
    Truncated = 0,
    /// <summary>
    /// 內容被修改。
    /// </summary>
    Modified = 1,
    /// <summary>
    /// 檔案被替換。
    /// </summary>
    Replaced = 2,
    /// <summary>
    /// 檔案被刪除。
    /// </summary>
    Deleted = 3,
    /// <summary>
    /// 檔案已清理。
    /// </summary>
    CleanedUp = 4,
    /// <summary>
    /// 檔案過久未更新。
    /// </summary>
    Stale = 5,
    /// <summary>
    /// 讀取錯誤。
    /// </summary>
    ReadError = 6,
}
