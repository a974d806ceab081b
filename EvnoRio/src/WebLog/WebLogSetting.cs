namespace EvnoRio.WebLog;

/// <summary>
/// 紀錄檔監控設定（WebLogSetting 表的單列，Id=1）。
/// SiteKey：IIS 站台為「site:{站台 ID}」（IisLogSource.Key），手動指定資料夾為 <see cref="ManualKey"/>（資料夾在 ManualDirectory）。
/// </summary>
public sealed class WebLogSetting
{
    public const string ManualKey = "manual";
    public const string PerformanceStandard = "Standard";
    public const string PerformanceSaver = "Saver";

    public bool Enabled { get; set; }
    public bool IntegrityEnabled { get; set; } = true;
    public bool AttackEnabled { get; set; } = true;
    public string SiteKey { get; set; } = "";
    public long SiteId { get; set; }
    public string SiteName { get; set; } = "";
    public string SiteDirectory { get; set; } = "";
    public string ManualDirectory { get; set; } = "";
    public int IntervalMinutes { get; set; } = 5;
    public string PerformanceLevel { get; set; } = PerformanceStandard;
    public int RetentionDays { get; set; } = 30;
    public string Whitelist { get; set; } = "";
    public string PathExclusions { get; set; } = "";
    public bool UseForwardedFor { get; set; }
    public bool NotifyMail { get; set; } = true;
    public int ReminderDays { get; set; } = 7;
    public DateTime? UpdatedAt { get; set; }
    public string UpdatedBy { get; set; } = "";

    /// <summary>省資源模式（每輪上限較小，見 WebLogRunner.BudgetFor）。</summary>
    public bool IsSaver => string.Equals(PerformanceLevel, PerformanceSaver, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims and ignores case, so " Manual " counts as the manual key.
    /// </summary>
    public static bool IsManualKey(string? key) =>
        string.Equals((key ?? "").Trim(), ManualKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// SiteKeyFor(3) gives "site:3", which TryParseSiteId turns back into 3.
    /// </summary>
    public static string SiteKeyFor(long siteId) => "site:" + siteId;

    public static bool TryParseSiteId(string? key, out long siteId)
    {
        // siteId stays 0 whenever parsing fails.
        siteId = 0;
        var k = (key ?? "").Trim();
        // The prefix ignores case, but NumberStyles.None allows digits only. So "SITE:12" parses,
        // while "site:-1", "site: 3" and "site:1,000" do not.
        return k.StartsWith("site:", StringComparison.OrdinalIgnoreCase)
               && long.TryParse(k.Substring(5), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out siteId);
    }

    /// <summary>白名單、路徑排除、IP 清單：以換行、逗號或分號分隔，去掉空白與空項。</summary>
    public static IReadOnlyList<string> SplitList(string? text) =>
        (text ?? "").Split(new[] { '\r', '\n', ',', ';', '，', '；' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
}
