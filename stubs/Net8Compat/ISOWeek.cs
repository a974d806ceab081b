// Stands in for System.Globalization.ISOWeek (.NET Core 3.0+), GetWeekOfYear only.
namespace System.Globalization;

public static class ISOWeek
{
    public static int GetWeekOfYear(DateTime date)
    {
        int week = (date.DayOfYear - DayOfWeek(date) + 10) / 7;
        if (week < 1) return WeeksInYear(date.Year - 1);
        return week > WeeksInYear(date.Year) ? 1 : week;
    }

    private static int DayOfWeek(DateTime d) => d.DayOfWeek == System.DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek;

    private static int WeeksInYear(int year)
    {
        static int P(int y) => (y + y / 4 - y / 100 + y / 400) % 7;
        return P(year) == 4 || P(year - 1) == 3 ? 53 : 52;
    }
}
