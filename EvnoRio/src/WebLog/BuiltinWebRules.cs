/*
 * Builds the fixed set of web-log detection rules once, when the class is first used, and exposes
 * them through All, lookups by id and a default-enabled filter. URL rules are assembled from
 * existing BuiltinAttackRules entries by code. User-agent and probe rules carry their own token
 * prefilters, and probe rules also carry patterns. Behavior rules carry only numeric thresholds in
 * a case-insensitive Parameters dictionary, which callers read through Param with a fallback
 * default. IsWebDomain tests whether a domain tag belongs to this web set.
 */
using EvnoRio.DbKeyword;

namespace EvnoRio.WebLog;

/// <summary>
/// IIS 網路事件紀錄分析規則（內建）。
///
/// 分兩組：
///   1. 逐筆規則（網址／User-Agent／探測）—— Prefilters / Patterns，
///      語法與資料庫紀錄分析共用；
///   2. 行為規則（掃描頻率、暴力嘗試、時間延遲、錯誤爆量等）—— 規則值放在
///      Dictionary（windowMinutes、notFoundCount、minMs 等）。
///
/// AttackRule.Code 就是「規則編號」。內建版號 2.3.0。
/// </summary>
public static class BuiltinWebRules
{
    public const string RuleSetVersion = "2.3.0";

    /// <summary>規則所屬的領域標記。</summary>
    public const string DomainUrl = "web-url";
    public const string DomainAgent = "web-agent";
    public const string DomainProbe = "web-probe";
    public const string DomainBehavior = "web-behavior";

    /// <summary>
    /// Behavior rule ids are kept as constants so code can fetch a rule through FindById and read
    /// its thresholds with Param; each equals both the Id and the Code of the rule Build creates.
    /// </summary>
    public const string IdScan = "MELNERIO-0000-0201";
    public const string IdBrute = "MELNERIO-0000-0202";
    public const string IdDelay = "MELNERIO-0000-0203";
    public const string IdErrors = "MELNERIO-0000-0204";
    public const string IdMethod = "MELNERIO-0000-0205";
    public const string IdLogTamper = "MELNERIO-0000-0206";
    public const string IdAggregate = "MELNERIO-0000-0207";

    /// <summary>
    /// Lists every domain tag the builders below assign; IsWebDomain tests membership against it.
    /// </summary>
    public static readonly IReadOnlyList<string> Domains = new[]
    {
        DomainUrl, DomainAgent, DomainProbe, DomainBehavior,
    };

    /// <summary>
    /// Built once during static initialization, in the order of the Add calls in Build. A code
    /// passed to UrlRuleFromAttackRules that is absent from BuiltinAttackRules.All makes First
    /// throw, which surfaces as a type initialization failure on first use of this class.
    /// </summary>
    public static IReadOnlyList<AttackRule> All { get; } = Build();

    /// <summary>預設啟用的規則。</summary>
    public static IReadOnlyList<AttackRule> DefaultEnabled() =>
        All.Where(r => r.DefaultEnabled).ToList();

    /// <summary>
    /// Ids compare case-insensitively, so "melnerio-0000-0201" finds the scan rule.
    /// </summary>
    public static AttackRule? FindById(string id) =>
        All.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null returns false, and case is ignored, so "WEB-URL" counts as a web domain.
    /// </summary>
    public static bool IsWebDomain(string? domain) =>
        domain is not null && Domains.Contains(domain, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns def when the rule is null or lacks the parameter. Example: Param(FindById(IdScan),
    /// "NotFoundCount", 50) yields 30, because behavior rules build their dictionary with a
    /// case-insensitive comparer; the same call on the IdLogTamper rule yields 50, since it has no
    /// parameters.
    /// </summary>
    public static double Param(AttackRule? rule, string name, double def)
    {
        if (rule is null || !rule.Parameters.TryGetValue(name, out var v)) return def;
        return v;
    }

    private static IReadOnlyList<AttackRule> Build()
    {
        var list = new List<AttackRule>();

        // ── 網址（sqli／path-trav／xss／cmd-inj／enc-evade／tpl-inj 重用 BuiltinAttackRules）──
        list.Add(UrlRuleFromAttackRules(
            "MELNERIO-0000-0101", "網址：SQL 注入", "高",
            "網址或查詢字串含 SQL 注入語法（時間延遲、堆疊查詢／聯集、恆真條件）。例：?id=1' union select …",
            "SQLI-TIME", "SQLI-STACK", "SQLI-TAUT"));
        // A rule built from a single code copies that source rule's prefilters, patterns and
        // MatchRaw value unchanged.
        list.Add(UrlRuleFromAttackRules(
            "MELNERIO-0000-0102", "網址：路徑穿越", "高",
            "以 ../ 等方式嘗試讀取網站目錄以外的檔案，例：?file=../../../windows/win.ini",
            "PATH-TRAV"));
        list.Add(UrlRuleFromAttackRules(
            "MELNERIO-0000-0103", "網址：跨站腳本", "高",
            "網址或查詢字串含可執行的腳本標籤或事件屬性，例：?q=<script>…",
            "XSS"));
        list.Add(UrlRuleFromAttackRules(
            "MELNERIO-0000-0104", "網址：OS 命令注入", "高",
            "網址或查詢字串含作業系統命令串接，例：?host=1;whoami",
            "CMD-INJ"));
        list.Add(UrlRuleFromAttackRules(
            "MELNERIO-0000-0105", "網址：編碼繞過", "高",
            "以 UTF-8 過長編碼、雙重 URL 編碼、空字元等方式繞過檢查",
            "ENC-EVADE"));
        list.Add(UrlRuleFromAttackRules(
            "MELNERIO-0000-0106", "網址：樣板／表達式注入", "中",
            "網址或查詢字串含樣板或表達式語法（含 JNDI 查詢），例：${7*7}",
            "TPL-INJ"));

        // ── User-Agent（掃描工具標記）──
        list.Add(Agent(
            "MELNERIO-0000-0121", "掃描工具：SQL 注入工具", "高",
            "User-Agent 為 SQL 注入自動化工具",
            "sqlmap"));
        list.Add(Agent(
            "MELNERIO-0000-0122", "掃描工具：弱點掃描器", "中",
            "User-Agent 為常見弱點掃描器",
            "nikto", "nuclei", "acunetix", "nessus", "openvas", "netsparker", "appscan",
            "wpscan", "zgrab", "masscan", "nmap scripting engine"));
        list.Add(Agent(
            "MELNERIO-0000-0123", "掃描工具：目錄爆破工具", "中",
            "User-Agent 為目錄或檔案爆破工具",
            "gobuster", "ffuf", "dirbuster", "feroxbuster", "wfuzz"));

        // ── 敏感路徑探測（MatchRaw）──
        list.Add(Probe(
            "MELNERIO-0000-0131", "探測：設定與原始碼外洩", "探測 .env、.git、web.config 等設定或版本控制檔",
            tokens: new[] { "/.env", "/.git", "/.svn", "/.ds_store", "web.config", "/.aws", "/.htaccess", "/.vscode" },
            patterns: new[]
            {
                @"(^|/)\.(env|git|svn|aws|vscode)(/|$)",
                @"(^|/)\.(ds_store|htaccess)$",
                @"(^|/)web\.config(\.[a-z0-9]+)?$",
            }));
        // Each probe rule pairs literal tokens with regex patterns. These patterns anchor on the
        // path end with $, so ".sql" in the middle of a path appears in the token list but does
        // not satisfy the pattern.
        list.Add(Probe(
            "MELNERIO-0000-0132", "探測：備份檔", "探測 .bak、.old、.sql 等備份或暫存檔",
            tokens: new[] { ".bak", ".old", ".sql", ".swp", ".orig" },
            patterns: new[] { @"\.(bak|old|sql|swp|orig)$" }));
        list.Add(Probe(
            "MELNERIO-0000-0133", "探測：常見管理介面", "探測 phpMyAdmin、WordPress 後台、伺服器狀態頁等常見管理介面",
            tokens: new[] { "/phpmyadmin", "/wp-admin", "/wp-login.php", "/xmlrpc.php", "/server-status", "/actuator", "/config.php" },
            patterns: new[] { @"^/(phpmyadmin|wp-admin|wp-login\.php|xmlrpc\.php|server-status|actuator|config\.php)(/|$)" }));

        // ── 行為（門檻存於 Dictionary）──
        list.Add(Behavior(
            IdScan, "疑似弱點掃描", "中", enabled: true,
            description: "同一 IP 短時間大量 404 且路徑不同，或在一段時間內探測多個敏感路徑",
            ("windowMinutes", 5), ("notFoundCount", 30), ("distinctPaths", 20),
            ("probeWindowMinutes", 60), ("probeDistinct", 3)));
        list.Add(Behavior(
            IdBrute, "疑似暴力嘗試（同一路徑大量 POST）", "中", enabled: true,
            description: "同一 IP 在短時間內對同一路徑送出大量 POST（例如登入頁）",
            ("windowMinutes", 5), ("postCount", 20)));
        list.Add(Behavior(
            IdDelay, "疑似時間延遲型注入", "高", enabled: true,
            description: "同一 IP 對同一路徑多次請求的處理時間被拉長到相近的秒數，而該路徑平常很快（時間延遲型 SQL 注入的典型跡象）",
            ("windowMinutes", 10), ("minMs", 4500), ("minCount", 3), ("maxSpreadMs", 1500),
            ("baselineMaxMs", 1000), ("minBaselineSamples", 20)));
        list.Add(Behavior(
            IdErrors, "錯誤爆量（大量 500）", "中", enabled: true,
            description: "同一 IP 短時間內造成大量 500 錯誤（注入語法使程式出錯的常見跡象）",
            ("windowMinutes", 5), ("errorCount", 10)));
        // This is the only rule created with DefaultEnabled false, so DefaultEnabled() omits it
        // while All and FindById still return it.
        list.Add(Behavior(
            IdMethod, "異常 HTTP 方法（易誤判）", "低", enabled: false,
            description: "PUT、DELETE、PROPFIND、TRACE 等方法；使用 REST API 的網站會正常使用，預設停用",
            ("windowMinutes", 10), ("count", 3)));
        // Passes no parameters, so its Parameters dictionary is empty and Param always returns the
        // caller's default for it.
        list.Add(Behavior(
            IdLogTamper, "紀錄檔疑似被竄改", "高", enabled: true,
            description: "紀錄檔被截短、已寫入內容被修改、被刪除或重建（由「紀錄完整性檢查」勾選控制）"));
        list.Add(Behavior(
            IdAggregate, "疑似針對性攻擊（彙整）", "高", enabled: true,
            description: "同一 IP 在一段時間內觸發兩種以上跡象",
            ("windowMinutes", 60), ("signals", 2)));

        return list;
    }

    /// <summary>組一條「網址」域規則：沿用 BuiltinAttackRules 的前置篩選字串與比對式（全部 MatchRaw 時才為 true）。</summary>
    private static AttackRule UrlRuleFromAttackRules(string id, string name, string severity, string desc, params string[] codes)
    {
        // Resolves each code to its BuiltinAttackRules entry in argument order; First throws if
        // any code is missing.
        var pool = codes.Select(c => BuiltinAttackRules.All.First(r => r.Code == c)).ToList();
        // Prefilters are merged with case-insensitive de-duplication, and Patterns are
        // concatenated in source order with duplicates kept. MatchRaw is true only when every
        // source rule has it. The SQL injection rule, for example, merges three sources this way.
        return new AttackRule
        {
            Id = id,
            Code = id,
            Name = name,
            Severity = severity,
            DefaultEnabled = true,
            Domain = DomainUrl,
            Prefilters = pool.SelectMany(r => r.Prefilters).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            Patterns = pool.SelectMany(r => r.Patterns).ToArray(),
            MatchRaw = pool.All(r => r.MatchRaw),
            Description = desc,
        };
    }

    private static AttackRule Agent(string id, string name, string severity, string desc, params string[] tokens) =>
        new()
        {
            Id = id,
            Code = id,
            Name = name,
            Severity = severity,
            DefaultEnabled = true,
            Domain = DomainAgent,
            Prefilters = tokens,
            Description = desc,
        };

    /// <summary>
    /// Probe rules all get severity "中" and set MatchRaw to true, whereas Agent rules do not set
    /// MatchRaw.
    /// </summary>
    private static AttackRule Probe(string id, string name, string desc, string[] tokens, string[] patterns) =>
        new()
        {
            Id = id,
            Code = id,
            Name = name,
            Severity = "中",
            DefaultEnabled = true,
            Domain = DomainProbe,
            Prefilters = tokens,
            Patterns = patterns,
            MatchRaw = true,
            Description = desc,
        };

    /// <summary>
    /// ToDictionary throws on a repeated parameter name, including names that differ only in case,
    /// because the comparer is case-insensitive.
    /// </summary>
    private static AttackRule Behavior(
        string id, string name, string severity, bool enabled, string? description,
        params (string Name, double Value)[] p) =>
        new()
        {
            Id = id,
            Code = id,
            Name = name,
            Severity = severity,
            DefaultEnabled = enabled,
            Domain = DomainBehavior,
            Description = description,
            Parameters = p.ToDictionary(x => x.Name, x => x.Value, StringComparer.OrdinalIgnoreCase),
        };
}
