/*
 * Holds one web-log finding keyed by source, client IP, signal and rule, with its hit count, first
 * and last UTC times, reported count and example samples. WebFindingChange pairs a finding with
 * how much its count grew, or marks it as newly seen.
 */
namespace EvnoRio.WebLog;

/// <summary>一筆網站巡檢發現：來源、訊號、規則與次數。</summary>
public sealed class WebFinding
{
    public string SourceKey { get; init; } = "";
    public string ClientIp { get; init; } = "";
    public string Signal { get; init; } = "";
    public string RuleId { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>
    /// Joins the id and title with one space, so RuleId "R1" and Title "X" give "R1 X"; an empty
    /// title still leaves a trailing space.
    /// </summary>
    public string RuleName => RuleId + " " + Title;
    public string Severity { get; set; } = "中";
    public int Count { get; set; }
    public DateTime FirstUtc { get; set; }
    public DateTime LastUtc { get; set; }
    public int ReportedCount { get; set; }
    public bool InScanWindow { get; set; }
    public List<string> Samples { get; } = new();
    public string LastSample { get; set; } = "";
}

/// <summary>發現的變化：新增或次數增加。</summary>
public sealed class WebFindingChange
{
    public int Delta { get; init; }
    public bool IsNew { get; init; }
    /// <summary>
    /// Defaults to an empty finding, so a change built without one never holds null.
    /// </summary>
    public WebFinding Finding { get; init; } = new();
}
