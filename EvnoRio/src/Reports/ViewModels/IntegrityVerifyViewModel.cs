/*
 * View models for an integrity verification report section. They hold counts, a daily success
 * average, per-day labels and counts both as lists and as JSON strings, and display rows with
 * badge class and text.
 */
using EvnoRio.Models;

namespace EvnoRio.Reports.ViewModels;

public class IntegrityVerifyViewModel
{
    public int TotalCount { get; set; }
    public int SuccessCount { get; set; }
    public int CycleCount { get; set; }
    public int CycleStartCount { get; set; }
    public int CycleEndCount { get; set; }
    public double DailyAverageSuccess { get; set; }

    public List<string> DailyLabels { get; set; } = new();
    /// <summary>
    /// Nothing here keeps this list the same length as DailyLabels; whatever fills the model must
    /// do that.
    /// </summary>
    public List<int> DailySuccessCounts { get; set; } = new();
    public string DailyLabelsJson { get; set; } = "[]";
    public string DailySuccessJson { get; set; } = "[]";

    public List<IntegrityRow> Rows { get; set; } = new();
}

public class IntegrityRow
{
    public int Seq { get; set; }
    public string TimeText { get; set; } = "";
    public string BadgeClass { get; set; } = "";
    public string BadgeText { get; set; } = "";
    public string Code { get; set; } = "";
    public string Content { get; set; } = "";
}
