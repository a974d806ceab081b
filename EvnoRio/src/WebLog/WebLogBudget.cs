/*
 * Tracks one round's budget as bytes read, wall-clock time and process CPU time, all counted from
 * construction. Callers report reads through Consume and poll Exhausted or Remaining, and the
 * first limit hit is kept in StopReason.
 */
using System.Diagnostics;

namespace EvnoRio.WebLog;

/// <summary>本輪的資源預算。讀取量、牆鐘時間、CPU 時間任一耗盡就停止，剩餘的下一輪接著做。</summary>
public sealed class WebLogBudget
{
    public long MaxBytes { get; init; } = 50L * 1024 * 1024;
    public TimeSpan MaxDuration { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan MaxCpu { get; init; } = TimeSpan.FromSeconds(3);
    public long BytesUsed { get; private set; }
    public string? StopReason { get; private set; }

    /// <summary>
    /// Both clocks start when the object is built, so create the budget right at the start of the
    /// round.
    /// </summary>
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    private readonly TimeSpan _cpuStart = Process.GetCurrentProcess().TotalProcessorTime;

    /// <summary>不限額的預算（試分析用）。</summary>
    public static WebLogBudget Unlimited() => new()
    {
        MaxBytes = long.MaxValue,
        MaxDuration = TimeSpan.MaxValue,
        MaxCpu = TimeSpan.MaxValue,
    };

    public TimeSpan Elapsed => _sw.Elapsed;
    /// <summary>
    /// The process-wide TotalProcessorTime counts CPU used by every thread of the process, not just
    /// this round's work.
    /// </summary>
    public TimeSpan CpuUsed => Process.GetCurrentProcess().TotalProcessorTime - _cpuStart;

    public bool Exhausted
    {
        get
        {
            // Once a reason is set, it sticks; later checks never clear it, even if limits were
            // raised.
            if (StopReason is not null) return true;
            // The byte check has no MaxValue guard, so the Unlimited budget stops only if
            // BytesUsed reaches long.MaxValue.
            if (BytesUsed >= MaxBytes) StopReason = $"讀取量達上限 {MaxBytes / 1024 / 1024:N0} MB";
            else if (MaxDuration != TimeSpan.MaxValue && _sw.Elapsed >= MaxDuration)
                StopReason = $"處理時間達上限 {MaxDuration.TotalSeconds:N0} 秒";
            else if (MaxCpu != TimeSpan.MaxValue && CpuUsed >= MaxCpu)
                StopReason = $"CPU 時間達上限 {MaxCpu.TotalSeconds:N0} 秒";
            return StopReason is not null;
        }
    }

    /// <summary>
    /// Still adds after exhaustion, so BytesUsed can exceed MaxBytes.
    /// </summary>
    public void Consume(long bytes) => BytesUsed += bytes;

    /// <summary>本輪尚可讀取的位元組數；預算耗盡時為 0。</summary>
    public long Remaining => Exhausted ? 0 : MaxBytes - BytesUsed;
}
