/*
 * Checks monitoring settings and scan windows and returns every problem as a user-facing message;
 * an empty list means the input passed. Address lists are split with WebLogSetting.SplitList and
 * each item is checked by IsValidIpOrCidr.
 */
using System.Net;

namespace EvnoRio.WebLog;

/// <summary>
/// 分析監控設定的驗證。
/// </summary>
public static class WebLogSettingValidator
{
    public const int MaxScanWindowDays = 31;

    public static List<string> Validate(WebLogSetting s)
    {
        var p = new List<string>();
        // The site and at-least-one-check rules apply only when enabled; the manual-folder rule
        // below applies either way.
        if (s.Enabled && string.IsNullOrWhiteSpace(s.SiteKey)) p.Add("啟用前請先選擇要保護的站台（或手動指定紀錄資料夾）");
        if (s.Enabled && !s.IntegrityEnabled && !s.AttackEnabled)
            p.Add("「紀錄完整性檢查」與「攻擊跡象偵測」至少要勾選一項");
        if (WebLogSetting.IsManualKey(s.SiteKey) && string.IsNullOrWhiteSpace(s.ManualDirectory))
            p.Add("選擇了手動指定紀錄資料夾，但沒有填資料夾");
        // Interval 1–60 minutes, retention 0–3650 days, reminder 0–365 days, bounds inclusive.
        if (s.IntervalMinutes is < 1 or > 60) p.Add("間隔需為 1～60 分鐘");
        if (s.RetentionDays is < 0 or > 3650)
            p.Add("IIS 紀錄保留天數需為 0～3650 天（0＝所有刪除都告警）");
        if (s.ReminderDays is < 0 or > 365)
            p.Add("提醒天數需為 0～365 天（0＝不提醒）");
        // Item positions in messages are 1-based.
        foreach (var (item, i) in WebLogSetting.SplitList(s.Whitelist).Select((x, i) => (x, i)))
            if (!IsValidIpOrCidr(item))
                p.Add($"白名單第 {i + 1} 筆「{item}」不是有效的 IP 或網段（例：203.0.113.10、198.51.100.0/24）");
        var excl = WebLogSetting.SplitList(s.PathExclusions);
        foreach (var (item, i) in excl.Select((x, i) => (x, i)))
            if (!item.StartsWith("/", StringComparison.Ordinal) || item.Length < 2)
                p.Add($"路徑排除第 {i + 1} 筆「{item}」需以 / 開頭（例：/health、/api/poll）");
        // "/" also fails the length test above, so it produces both messages.
        if (excl.Any(x => x == "/"))
            p.Add("路徑排除不能是「/」（等於整個網站都不分析）");
        return p;
    }

    /// <summary>弱點掃描期間的驗證。</summary>
    public static List<string> ValidateScanWindow(WebLogScanWindow w)
    {
        var p = new List<string>();
        // The length limit is only checked when end is after start; exactly 31 days passes,
        // anything longer fails.
        if (w.EndTime <= w.StartTime) p.Add("結束時間要晚於開始時間");
        else if (w.EndTime - w.StartTime > TimeSpan.FromDays(MaxScanWindowDays))
            p.Add($"弱點掃描期間最長 {MaxScanWindowDays} 天");
        foreach (var (item, i) in WebLogSetting.SplitList(w.Ips).Select((x, i) => (x, i)))
            if (!IsValidIpOrCidr(item))
                p.Add($"來源 IP 第 {i + 1} 筆「{item}」不是有效的 IP 或網段");
        if ((w.Note ?? "").Length > 200) p.Add("說明最多 200 字");
        return p;
    }

    /// <summary>接受四段式 IPv4、IPv6 和 CIDR（192.168.1.0/24）。</summary>
    public static bool IsValidIpOrCidr(string text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return false;
        if (t.Contains('/'))
            return IPNetwork.TryParse(t, out _);
        return IPAddress.TryParse(t, out _)
               && (t.Contains(':') || t.Count(c => c == '.') == 3);  // IPAddress.TryParse 也會解讀「1」等
    }
}
