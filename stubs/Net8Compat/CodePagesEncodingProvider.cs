// Stands in for System.Text.CodePagesEncodingProvider (System.Text.Encoding.CodePages): .NET Framework and Mono
// already serve the ANSI code pages (950, 1252, ...) themselves, so this provider adds none and defers to them.
namespace System.Text;

public sealed class CodePagesEncodingProvider : EncodingProvider
{
    public static EncodingProvider Instance { get; } = new CodePagesEncodingProvider();

    public override Encoding? GetEncoding(int codepage) => null;

    public override Encoding? GetEncoding(string name) => null;
}
