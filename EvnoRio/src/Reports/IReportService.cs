#nullable enable

namespace EvnoRio.Reports;

/// <summary>
/// 週報產生服務介面。
/// </summary>
public interface IReportService
{
    /// <summary>
    /// 產生週期內的週報 HTML 檔案。
    /// </summary>
    /// <param name="periodStart">週報涵蓋起始日期（含，週一）。</param>
    /// <param name="periodEndInclusive">週報結束日期（含，週日）。</param>
    /// <returns>產出的 HTML 檔案完整路徑。</returns>
    Task<string> GenerateWeeklyReportHtmlAsync(DateTime periodStart, DateTime periodEndInclusive);
}
