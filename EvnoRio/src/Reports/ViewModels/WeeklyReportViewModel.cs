/*
 * Top-level model for a weekly report, holding the ISO week number, period and generation text, a
 * chart script source string and one sub-model per report section.
 */
using EvnoRio.Models;

namespace EvnoRio.Reports.ViewModels;

public class WeeklyReportViewModel
{
    public int IsoWeekNumber { get; set; }
    public string GeneratedAt { get; set; } = "";
    public string PeriodStart { get; set; } = "";
    public string PeriodEnd { get; set; } = "";
    public string ChartJsSource { get; set; } = "";

    /// <summary>
    /// Every section starts as a new instance, so none is null unless a caller assigns null.
    /// </summary>
    public IntegrityVerifyViewModel IntegrityVerify { get; set; } = new();
    public DiskSpaceViewModel DiskSpace { get; set; } = new();
    public HostStatusViewModel HostStatus { get; set; } = new();
    public DbKeywordCheckViewModel DbKeywordCheck { get; set; } = new();
}
