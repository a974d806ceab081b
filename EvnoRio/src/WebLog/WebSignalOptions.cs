/*
 * Carries detection thresholds, time windows and size limits as init-only settings, so an instance
 * does not change after it is built.
 */
namespace EvnoRio.WebLog;

/// <summary>網站巡檢訊號的門檻、時間視窗與追蹤上限。</summary>
public sealed class WebSignalOptions
{
    public bool UseForwardedFor { get; init; }
    /// <summary>
    /// Null means no overrides were given.
    /// </summary>
    public IReadOnlyDictionary<string, double>? ParameterOverrides { get; init; }

    public TimeSpan ScanWindow { get; init; } = TimeSpan.FromMinutes(5);
    public int Scan404Count { get; init; } = 30;
    public int Scan404DistinctPaths { get; init; } = 20;

    public TimeSpan ProbeWindow { get; init; } = TimeSpan.FromHours(1);
    public int ProbeDistinct { get; init; } = 3;

    public TimeSpan BruteWindow { get; init; } = TimeSpan.FromMinutes(5);
    public int BrutePostCount { get; init; } = 20;

    public TimeSpan DelayWindow { get; init; } = TimeSpan.FromMinutes(10);
    /// <summary>
    /// All Ms values are in milliseconds.
    /// </summary>
    public int DelayMinMs { get; init; } = 4500;
    public int DelayMinCount { get; init; } = 3;
    public int DelayMaxSpreadMs { get; init; } = 1500;
    public int DelayBaselineMaxMs { get; init; } = 1000;
    public int BaselineSamples { get; init; } = 200;
    public int DelayMinBaselineSamples { get; init; } = 20;

    public TimeSpan ErrWindow { get; init; } = TimeSpan.FromMinutes(5);
    public int Err500Count { get; init; } = 10;

    public TimeSpan MethodWindow { get; init; } = TimeSpan.FromMinutes(10);
    public int MethodCount { get; init; } = 3;

    public TimeSpan AggregateWindow { get; init; } = TimeSpan.FromHours(1);
    public int AggregateSignals { get; init; } = 2;

    public int MaxTrackedIps { get; init; } = 20000;
    public int MaxTrackedPaths { get; init; } = 5000;
    public int MaxSamples { get; init; } = 3;
    public int MaxQueue { get; init; } = 5000;
    public int MaxFindings { get; init; } = 10000;

    /// <summary>
    /// These default to empty arrays, so callers can enumerate them without null checks.
    /// </summary>
    public IReadOnlyList<string> Whitelist { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> PathExclusions { get; init; } = Array.Empty<string>();
    public IReadOnlyList<WebLogScanWindow> ScanWindows { get; init; } = Array.Empty<WebLogScanWindow>();
}
