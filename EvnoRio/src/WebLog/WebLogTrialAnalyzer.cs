/*
 * Runs a read-only trial analysis of the newest .log file in a source folder. It streams the
 * file's tail through WebLogProcessor.ReadTail and can limit the lines to one site. The remaining
 * lines go to a WebSignalDetector, and the read counts, detector counters and findings are copied
 * into a WebLogTrialResult. Failures become text in Error instead of exceptions.
 */
using System.Diagnostics;
using EvnoRio.DbKeyword;

namespace EvnoRio.WebLog;

/// <summary>
/// 試分析的結果：分析的檔案、行數、發現與錯誤。
/// </summary>
public sealed class WebLogTrialResult
{
    /// <summary>分析的檔名（最新一份）</summary>
    public string FileName { get; set; } = "";
    public long Entries { get; set; }
    /// <summary>因「只看本網站」被濾掉的行數</summary>
    public long Filtered { get; set; }
    /// <summary>
    /// Copied from the detector's counters after reading ends.
    /// </summary>
    public long Whitelisted { get; set; }
    public long Excluded { get; set; }
    /// <summary>紀錄檔沒有 s-sitename 欄（每網站一個實例），此時「只看本網站」不適用</summary>
    public bool NoSiteField { get; set; }
    public TimeSpan Elapsed { get; set; }
    /// <summary>非空字串代表分析沒跑起來（例如沒有紀錄檔、無權限讀）</summary>
    public string? Error { get; set; }
    /// <summary>
    /// Get-only lists that Run fills after reading completes.
    /// </summary>
    public List<WebFinding> Findings { get; } = new();
    public List<string> MissingFields { get; } = new();
}

/// <summary>
/// 對最新一份 IIS 紀錄檔跑一輪**唯讀**的網站巡檢：不寫 Log、不碰檢查點、不送通知。
/// </summary>
public static class WebLogTrialAnalyzer
{
    /// <summary>預設只讀尾端這麼多行</summary>
    public const int DefaultMaxLines = 10000;

    /// <param name="src">要分析的紀錄來源</param>
    /// <param name="centralSiteId">中央 WebSite.Id；有給就只看該網站的行（s-sitename = W3SVC{id}），否則整台所有行</param>
    public static WebLogTrialResult Run(IisLogSource src, long? centralSiteId, IReadOnlyList<AttackRule> rules, WebSignalOptions options, int maxLines = DefaultMaxLines)
    {
        var r = new WebLogTrialResult();
        var sw = Stopwatch.StartNew();
        try
        {
            // Sorting ascending by last write time and taking the last file selects the newest
            // one.
            var latest = new DirectoryInfo(src.Directory).GetFiles("*.log")
                .OrderBy(f => f.LastWriteTimeUtc).LastOrDefault();
            // This early return still gets Elapsed set by the finally block.
            if (latest is null) { r.Error = "紀錄資料夾內沒有 .log 檔：" + src.Directory; return r; }
            r.FileName = latest.Name;

            var det = new WebSignalDetector(rules, options, src.Key);
            // A site id of 3 gives the filter "W3SVC3"; with no id, every line is kept.
            var filter = centralSiteId is { } id ? $"W3SVC{id}" : null;
            var rr = new WebLogRoundResult { SourceKey = src.Key };
            // Math.Max keeps the limit at one line or more, so 0 or a negative maxLines still
            // reads one line.
            WebLogProcessor.ReadTail(src, latest.FullName, Math.Max(1, maxLines), e =>
            {
                if (filter is not null)
                {
                    // 沒有 s-sitename 欄（每網站一個實例）時不得全數丟棄
                    if (e.SiteName.Length == 0) { r.NoSiteField = true; }
                    else if (!string.Equals(e.SiteName, filter, StringComparison.OrdinalIgnoreCase)) { r.Filtered++; return; }
                }
                det.Observe(e);
            }, rr);
            r.Entries = rr.Entries;
            r.Whitelisted = det.Whitelisted;
            r.Excluded = det.Excluded;
            r.MissingFields.AddRange(rr.MissingFields);
            // Findings are read only after ReadTail returns, so they reflect every observed line.
            r.Findings.AddRange(det.Findings());
        }
        catch (UnauthorizedAccessException) { r.Error = "沒有權限讀取紀錄檔（請以系統管理員身分執行主程式）"; }
        catch (Exception ex) { r.Error = "試分析失敗：" + ex.Message; }
        finally { r.Elapsed = sw.Elapsed; }
        return r;
    }
}
