/*
 * Turns IIS W3C text log lines into W3CEntry objects. W3CFieldMap.Parse converts a #Fields header
 * into column indexes for the fields the rules use, and Missing reports which important fields
 * that header lacks. The map must be built from a file's header before its data lines are passed
 * to W3CLogParser.TryParse. TryParse splits each line on spaces into offsets kept in per-thread
 * buffers and fills a caller-supplied entry. The entry is left untouched when the line is
 * rejected.
 */
using System.Globalization;

namespace EvnoRio.WebLog;

/// <summary>一筆已解析的 W3C 紀錄。</summary>
public sealed class W3CEntry
{
    /// <summary>
    /// Date plus time of day from the log, marked Utc without any conversion.
    /// </summary>
    public DateTime TimeUtc { get; set; }
    public string Method { get; set; } = "";
    public string UriStem { get; set; } = "";
    public string UriQuery { get; set; } = "";
    public string ClientIp { get; set; } = "";
    public string UserAgent { get; set; } = "";
    public int Status { get; set; }
    /// <summary>
    /// -1 means there is no time-taken column or its value did not parse.
    /// </summary>
    public int TimeTakenMs { get; set; } = -1;
    public string SiteName { get; set; } = "";
    public string ForwardedFor { get; set; } = "";

    /// <summary>stem＋query，規則比對時用這個。</summary>
    public string FullUrl => UriQuery.Length == 0 ? UriStem : UriStem + "?" + UriQuery;
}

/// <summary>
/// W3C 紀錄格式的欄位對照表。一律靠 #Fields 行決定欄位順序，
/// 不能假設每台 IIS 都一樣（欄位可增刪）。
/// </summary>
public sealed class W3CFieldMap
{
    /// <summary>規則需要、但缺了就會讓判定失準的欄位（給主控台當警告用）。</summary>
    public static readonly (string Field, string Affects)[] Important =
    {
        ("c-ip", "所有以 IP 為單位的跡象"),
        ("cs-uri-stem", "所有跡象"),
        ("cs-uri-query", "網址攻擊特徵"),
        ("sc-status", "404 掃描、錯誤爆量"),
        ("time-taken", "時間延遲型注入"),
        ("cs(User-Agent)", "掃描工具"),
        ("cs-method", "暴力嘗試"),
    };

    /// <summary>
    /// The header exactly as given; Missing re-reads it.
    /// </summary>
    public string FieldsLine { get; private set; } = "";
    public int FieldCount { get; private set; }

    /// <summary>
    /// Column indexes, -1 while the header lacks the field.
    /// </summary>
    public int Date = -1;
    public int Time = -1;
    public int Method = -1;
    public int UriStem = -1;
    public int UriQuery = -1;
    public int ClientIp = -1;
    public int UserAgent = -1;
    public int Status = -1;
    public int TimeTaken = -1;
    public int SiteName = -1;
    public int ForwardedFor = -1;

    public static W3CFieldMap Parse(string fieldsLine)
    {
        var map = new W3CFieldMap { FieldsLine = fieldsLine };
        // A leading "#Fields:" (8 characters, any case) is stripped. "#Fields: date time c-ip"
        // gives Date 0, Time 1, ClientIp 2 and FieldCount 3; when a name repeats, the last
        // position wins.
        var names = (fieldsLine.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase)
            ? fieldsLine[8..] : fieldsLine).Split(
            ' ', StringSplitOptions.RemoveEmptyEntries);
        map.FieldCount = names.Length;
        for (var i = 0; i < names.Length; i++)
        {
            switch (names[i].ToLowerInvariant())
            {
                case "date": map.Date = i; break;
                case "time": map.Time = i; break;
                case "cs-method": map.Method = i; break;
                case "cs-uri-stem": map.UriStem = i; break;
                case "cs-uri-query": map.UriQuery = i; break;
                case "c-ip": map.ClientIp = i; break;
                case "cs(user-agent)": map.UserAgent = i; break;
                case "sc-status": map.Status = i; break;
                case "time-taken": map.TimeTaken = i; break;
                case "s-sitename": map.SiteName = i; break;
                // Both spellings of the forwarded-for header fill the same index.
                case "x-forwarded-for": case "cs(x-forwarded-for)": map.ForwardedFor = i; break;
            }
        }
        return map;
    }

    public List<string> Missing()
    {
        // Names are compared case-insensitively; each important field absent from the header adds
        // one entry carrying its effect text.
        var have = new HashSet<string>(FieldsLine.Replace("#Fields:", "").Split(
            ' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();
        foreach (var (f, affects) in Important)
            if (!have.Contains(f)) missing.Add(f + "（影響：" + affects + "）");
        return missing;
    }
}

/// <summary>
/// 高效能的 W3C 欄位切分。IIS 的紀錄沒有引號、分隔符是空白，
/// <c>string.Split</c> 每行配一個陣列又丟掉，大檔會產生大量短命物件（GC 壓力）。
/// 這裡把欄位切點記在兩個固定大小的 thread-static 陣列裡；一行最多就這些欄位，
/// 解析完才依索引取出需要的片段，不中間配陣列。
/// </summary>
public static class W3CLogParser
{
    /// <summary>
    /// [ThreadStatic] gives each thread its own offset buffers, created lazily with 64 slots on
    /// first use.
    /// </summary>
    [ThreadStatic] private static int[]? _starts;
    [ThreadStatic] private static int[]? _lens;

    /// <summary>
    /// 從完整紀錄行取出需要的欄位。
    /// 空行與 # 開頭的行（#Fields、註解）回傳 false。
    /// </summary>
    public static bool TryParse(string line, W3CFieldMap map, W3CEntry e)
    {
        // A map built from an empty header has FieldCount 0, so no line parses.
        if (string.IsNullOrEmpty(line) || line[0] == '#' || map.FieldCount == 0) return false;
        var starts = _starts ??= new int[64];
        var lens = _lens ??= new int[64];

        // 以「非空白片段」為單位切分（連續空白視為一個分隔）
        var n = 0;
        var i = 0;
        var len = line.Length;
        // Only the first 64 tokens are recorded, so a header with more than 64 fields makes every
        // line fail the count check below.
        while (i < len && n < 64)
        {
            while (i < len && line[i] == ' ') i++;
            if (i >= len) break;
            var start = i;
            while (i < len && line[i] != ' ') i++;
            starts[n] = start;
            lens[n] = i - start;
            n++;
        }
        // Lines with fewer tokens than the header are rejected; with at least that many, every
        // mapped index, being below FieldCount, points at a recorded token.
        if (n < map.FieldCount) return false;

        // 日期與時間以 UTC 看待，照 InvariantCulture 解析。
        if (map.Date >= 0 && map.Time >= 0)
        {
            // Both date and time columns are required, and a line whose date or time fails to
            // parse is rejected.
            if (!DateTime.TryParseExact(line.AsSpan(starts[map.Date], lens[map.Date]), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return false;
            if (!TimeSpan.TryParseExact(line.AsSpan(starts[map.Time], lens[map.Time]), @"hh\:mm\:ss",
                    CultureInfo.InvariantCulture, out var t)) return false;
            e.TimeUtc = DateTime.SpecifyKind(d + t, DateTimeKind.Utc);
        }
        else return false;

        e.Method = Str(map.Method);
        e.UriStem = Str(map.UriStem);
        e.UriQuery = Str(map.UriQuery);
        e.ClientIp = Str(map.ClientIp);
        // IIS writes spaces in the user agent as '+', so they are turned back into spaces.
        e.UserAgent = Str(map.UserAgent).Replace('+', ' ');
        // Status is 0 when the column is absent or the value does not parse.
        e.Status = Int(map.Status, 0);
        e.TimeTakenMs = Int(map.TimeTaken, -1);
        e.SiteName = Str(map.SiteName);
        e.ForwardedFor = Str(map.ForwardedFor);
        return true;

        // A lone "-" is the W3C empty marker and becomes ""; an absent column also gives "".
        string Str(int idx)
        {
            if (idx < 0) return "";
            // IIS：沒有值時填 -
            return lens[idx] == 1 && line[starts[idx]] == '-' ? "" : line.Substring(starts[idx], lens[idx]);
        }
        int Int(int idx, int def)
        {
            return idx < 0 || !int.TryParse(line.AsSpan(starts[idx], lens[idx]), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var v) ? def : v;
        }
    }
}
