/*
 * Holds the shapes a pack decodes into and the version rules around them. The plaintext header and
 * the encrypted rule list are read with the shared RulePackJson options. They are then wrapped in
 * RulePack together with the parsed RulePackVersion and a file hash. RulePackVersion parses and
 * orders the dated serial form. RulePackException carries a RulePackError code, so callers can
 * branch on the kind of failure.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MELNERIO.Security.RulePack;

/// <summary>規則包檔頭（明文，併入加密的 AAD）。</summary>
public sealed class RulePackHeader
{
    public string PackId { get; set; } = "";
    /// <summary>年.月.日.序號，例 2026.11.01.1。</summary>
    public string Version { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string? Note { get; set; }
    public int RuleCount { get; set; }
    public DateTimeOffset IssuedAt { get; set; }
    /// <summary>產品名稱 → 最低適用版本（例 ZoneEye＝2.2）。</summary>
    public Dictionary<string, string>? MinProductVersion { get; set; }
}

/// <summary>規則包加密的內容：規則清單。</summary>
public sealed class RulePackContent
{
    public List<RulePackRule>? Rules { get; set; }

    /// <summary>
    /// Uses RulePackJson.Options, so names are camelCase and null fields are left out.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, RulePackJson.Options);
}

/// <summary>一條規則；null 欄位代表「未提供」（update 時保留原值）。</summary>
public sealed class RulePackRule
{
    public string? Id { get; set; }
    public string? Action { get; set; }
    public string? Domain { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Severity { get; set; }
    public string? Category { get; set; }
    public List<string>? Cve { get; set; }
    public List<string>? Prefilter { get; set; }
    public List<string>? Patterns { get; set; }
    public bool? DefaultEnabled { get; set; }
    public bool? MatchRaw { get; set; }
    public Dictionary<string, double>? Parameters { get; set; }
}

/// <summary>驗證通過的規則包。</summary>
public sealed class RulePack
{
    public RulePack(RulePackHeader header, IReadOnlyList<RulePackRule> rules, RulePackVersion version, string sha256)
    {
        Header = header;
        Rules = rules;
        Version = version;
        Sha256 = sha256;
    }

    public RulePackHeader Header { get; }
    public IReadOnlyList<RulePackRule> Rules { get; }
    public RulePackVersion Version { get; }
    /// <summary>整個檔案的 SHA-256（十六進位）。</summary>
    public string Sha256 { get; }

    /// <summary>檔頭沒列這個產品，或列的最低版本不高於 <paramref name="version"/>。</summary>
    public bool IsProductVersionSupported(string product, Version version) =>
        Header.MinProductVersion is null
        || !Header.MinProductVersion.TryGetValue(product, out var need)
        || !System.Version.TryParse(need, out var min)
        || version >= min;

    /// <summary>
    /// Compares each rule's trimmed Domain case-insensitively and builds a new list on every call.
    /// A rule with a null Domain matches only when domain is also null.
    /// </summary>
    public IReadOnlyList<RulePackRule> RulesForDomain(string domain) =>
        Rules.Where(r => string.Equals(r.Domain?.Trim(), domain, StringComparison.OrdinalIgnoreCase)).ToList();
}

/// <summary>規則包版本：年.月.日.序號；先比日期再比序號。</summary>
public readonly struct RulePackVersion : IComparable<RulePackVersion>
{
    /// <summary>
    /// The pattern is a four-digit year, a two-digit month and a two-digit day, then a serial of
    /// one to four digits. The date is checked again by TryParseExact, so a well-shaped but
    /// impossible day such as 2026.02.30 is rejected.
    /// </summary>
    private static readonly Regex Rx = new(@"^(\d{4})\.(\d{2})\.(\d{2})\.(\d{1,4})$", RegexOptions.CultureInvariant);

    private RulePackVersion(DateTime date, int serial)
    {
        Date = date;
        Serial = serial;
    }

    public DateTime Date { get; }
    public int Serial { get; }
    /// <summary>
    /// A fixed label placed in front of the canonical text from ToString.
    /// </summary>
    public string PackId => "MELNERIO-" + this;

    public static bool TryParse(string? text, out RulePackVersion version)
    {
        version = default;
        var m = Rx.Match(text?.Trim() ?? "");
        if (!m.Success
            || !DateTime.TryParseExact($"{m.Groups[1].Value}{m.Groups[2].Value}{m.Groups[3].Value}", "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return false;
        // The serial has at most four digits, so int.Parse cannot overflow. A leading-zero serial
        // such as 2026.11.01.0007 becomes 7 and prints back as 2026.11.01.7.
        int serial = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
        // Serial 0 is refused, which keeps default(RulePackVersion), whose Serial is 0, distinct
        // from any parsed value.
        if (serial < 1) return false;
        version = new RulePackVersion(date, serial);
        return true;
    }

    /// <summary>
    /// Date comes first, then serial: 2026.11.01.9 sorts before 2026.11.02.1.
    /// </summary>
    public int CompareTo(RulePackVersion other) =>
        Date != other.Date ? Date.CompareTo(other.Date) : Serial.CompareTo(other.Serial);

    public static bool operator <=(RulePackVersion a, RulePackVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(RulePackVersion a, RulePackVersion b) => a.CompareTo(b) >= 0;

    public override string ToString() => $"{Date:yyyy.MM.dd}.{Serial}";
}

public sealed class RulePackException(RulePackError error, string message) : Exception(message)
{
    /// <summary>
    /// Lets callers react to the failure kind instead of parsing the message text.
    /// </summary>
    public RulePackError Error { get; } = error;
}

/// <summary>
/// One shared options instance: camelCase names on write, case-insensitive names on read, nulls
/// omitted on write, and non-ASCII text written unescaped.
/// </summary>
public static class RulePackJson
{
    /// <summary>camelCase；null 欄位不寫出（代表未提供）。</summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
