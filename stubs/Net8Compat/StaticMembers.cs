// Stands in for .NET Core static members net48 lacks: double.IsFinite and the span overload of TimeSpan.TryParseExact.
public static class Net8StaticMembers
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(TimeSpan)
    {
        public static bool TryParseExact(ReadOnlySpan<char> input, string format, IFormatProvider? formatProvider, out TimeSpan result) =>
            TimeSpan.TryParseExact(input.ToString(), format, formatProvider, out result);
    }
}
