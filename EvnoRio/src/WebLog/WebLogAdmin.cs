/*
 * Small helpers for log-monitoring administration. ConfirmIntegrityAlert stamps the current
 * Windows operator and the local time onto a tamper alert through the store. KindText maps a
 * WebLogIssueKind name to display text. Because Enum.TryParse also accepts numbers, IsDefined
 * rejects text such as "99", which is then returned unchanged; null gives "".
 */
namespace EvnoRio.WebLog;

/// <summary>紀錄檔監控的管理操作。</summary>
public static class WebLogAdmin
{
    /// <summary>確認一筆竄改告警：確認者記為目前的 Windows 帳號（附操作來源）；已確認過或不存在回 false。</summary>
    public static bool ConfirmIntegrityAlert(IWebLogStore store, WebLogIntegrityAlert alert, string operatorLabel)
    {
        // A blank label adds nothing. Otherwise the trimmed label follows in full-width
        // parentheses, so label " UI " appends "（UI）" to the operator name.
        var by = ActionLogger.CurrentOperator + (string.IsNullOrWhiteSpace(operatorLabel) ? "" : "（" + operatorLabel.Trim() + "）");
        // Only the alert's Id is passed on; whether the alert was already confirmed is decided by
        // the store's return value.
        return store.ConfirmIntegrityAlert(alert.Id, by, DateTime.Now);
    }
}

/// <summary>竄改告警的顯示文字。</summary>
public static class WebLogAlertMail
{
    /// <summary>WebLogIssueKind 名稱的中文說明；不認得的名稱原樣回傳。</summary>
    public static string KindText(string kind) =>
        System.Enum.TryParse<WebLogIssueKind>(kind, true, out var k) && System.Enum.IsDefined(typeof(WebLogIssueKind), k)
            ? k switch
            {
                WebLogIssueKind.Truncated => "紀錄檔被截短",
                WebLogIssueKind.Modified => "已寫入的內容被修改",
                WebLogIssueKind.Replaced => "紀錄檔被刪除後重建",
                WebLogIssueKind.Deleted => "紀錄檔被刪除",
                WebLogIssueKind.CleanedUp => "超過保留天數的紀錄檔已清理",
                WebLogIssueKind.Stale => "紀錄檔過久未更新",
                _ => "讀取錯誤",
            }
            : kind ?? "";
}
