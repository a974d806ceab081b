/*
 * Describes one IIS log source as init-only settings plus two parts that can change after
 * construction: CanAnalyze, which has a public setter, and the Problems list, which callers can
 * append to.
 */
namespace EvnoRio.WebLog;

/// <summary>
/// IIS 網路事件紀錄來源：一個站台 ＋ 一個日誌目錄。
///
/// Mode：
///   • "Site"   — 站台模式：來源＝站台 ＋ 日誌目錄。
///   • "Manual" — 手動指定完整路徑。
///   其他值顯示為整台伺服器（集中紀錄）。
///
/// Problems 記錄來源層級的問題；DisplayName 是 UI 顯示用的組合字串。
/// </summary>
public sealed class IisLogSource
{
    public string Key { get; init; } = "";

    public long SiteId { get; init; }

    public string SiteName { get; init; } = "";

    public string Bindings { get; init; } = "";

    public string PhysicalPath { get; init; } = "";

    public string Mode { get; init; } = "Site";

    public string LogFormat { get; init; } = "W3C";

    public string ConfiguredDirectory { get; init; } = "";

    public string Directory { get; init; } = "";

    public string Period { get; init; } = "Daily";

    public bool Enabled { get; init; } = true;

    public string LogTarget { get; init; } = "File";

    public bool LogInUtf8 { get; init; } = true;

    public string LogExtFileFlags { get; init; } = "";

    public IReadOnlyList<string> CustomFields { get; init; } = Array.Empty<string>();

    public bool CanAnalyze { get; set; }

    public long TruncateSize { get; init; }

    public bool LocalTimeRollover { get; init; }

    public List<string> Problems { get; } = new();

    /// <summary>
    /// Mode is matched case-sensitively, so "site" or an empty Mode gets the whole-server label,
    /// and Manual shows Directory rather than ConfiguredDirectory.
    /// </summary>
    public string DisplayName => Mode switch
    {
        "Site" => $"{SiteName}（站台 {SiteId}）",
        "Manual" => "手動指定：" + Directory,
        _ => "整台伺服器（集中紀錄）",
    };
}
