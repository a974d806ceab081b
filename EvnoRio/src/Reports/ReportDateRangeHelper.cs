using System;
using Dapper; 
using EvnoRio.DataAccess;
namespace EvnoRio.Reports;
public static class ReportDateRangeHelper
{
    /// <summary> Computes the default weekly range ending on the date of generatedAt: StartDate = EndDate - 6 days. Both are inclusive calendar days; ToQueryEndExclusive converts the end to an exclusive upper bound.</summary>
    public static (DateTime Start, DateTime EndDateInclusive) GetDefaultWeeklyRange(DateTime generatedAt)
    {
        // Drops the time of day so the range covers whole days, e.g. 2026-05-19 14:30 gives
        // 2026-05-13 to 2026-05-19.
        var endDate = generatedAt.Date;
        var startDate = endDate.AddDays(-6);
        return (startDate, endDate);
    }

    /// <summary> Converts an inclusive end date to an exclusive upper bound, e.g. EndDateInclusive of 2026-05-19 becomes 2026-05-20 so that a time of 2026-05-19 14:30:00 is included.</summary>
    public static DateTime ToQueryEndExclusive(DateTime endDateInclusive) => endDateInclusive.Date.AddDays(1);

    /// <summary> Returns the ISO 8601 week number for a given date.</summary>
    public static int GetIsoWeekNumber(DateTime date) => System.Globalization.ISOWeek.GetWeekOfYear(date);
}
