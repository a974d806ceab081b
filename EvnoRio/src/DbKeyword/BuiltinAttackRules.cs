/*
 * Holds the fixed set of built-in content attack rules and the lookups around them. Build runs
 * once, when the class is first used, and fills All with eleven rules through the Rule helpers.
 * Each rule gets an id, code, display name, severity, description, prefilter fragments and regex
 * patterns. FindById and FindByRuleName search All. ResolveEnabled filters a given rule list by a
 * master switch and per-Id overrides. SeverityRank turns the severity text into a number that can
 * be sorted.
 */
namespace EvnoRio.DbKeyword;

/// <summary>
/// 資料庫內容攻擊特徵（內建，domain＝db-content）。內建版號 2.2.0。
/// Code 是特徵代號（BuiltinWebRules 的網址規則以 Code 沿用這裡的比對式），Id 是規則編號。
/// 規則名稱（DbKeywordLog.RuleName）為 AttackRule.DisplayName：「編號 名稱」。
/// </summary>
public static class BuiltinAttackRules
{
    public const string RuleSetVersion = "2.2.0";

    /// <summary>
    /// Created once by the static initializer and shared by every lookup, so callers get the same
    /// list each time.
    /// </summary>
    public static IReadOnlyList<AttackRule> All { get; } = Build();

    /// <summary>高＝3、中＝2、低＝1，其他（含 null）＝0。</summary>
    public static int SeverityRank(string? severity) => (severity ?? "").Trim() switch
    {
        "高" => 3,
        "中" => 2,
        "低" => 1,
        _ => 0,
    };

    /// <summary>
    /// Trims the argument and matches Id ignoring case, so a lower-case or space-padded id still
    /// finds its rule. It returns the first match, or null when none matches.
    /// </summary>
    public static AttackRule? FindById(string id) =>
        All.FirstOrDefault(r => string.Equals(r.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>依紀錄上的規則名稱（「編號 名稱」、編號或名稱）找內建規則；找不到回 null。</summary>
    public static AttackRule? FindByRuleName(string? ruleName)
    {
        // A null or blank name returns null before any search.
        var name = (ruleName ?? "").Trim();
        if (name.Length == 0) return null;
        // The text before the first space is tried as an Id, which fits the "Id Name" display
        // form. With no space, the whole string is tried as an Id.
        var sp = name.IndexOf(' ');
        // When the Id attempt fails, the whole trimmed text is compared with Name ignoring case.
        // Example: "SQL 注入：時間延遲" splits to "SQL", which is no Id, so the second search finds the
        // time-delay rule by its name.
        return FindById(sp > 0 ? name.Substring(0, sp) : name)
               ?? All.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>總開關關閉時沒有生效規則；否則逐條以使用者設定（依 Id）為準，沒設定的用預設值。</summary>
    public static IReadOnlyList<AttackRule> ResolveEnabled(
        IReadOnlyList<AttackRule> rules, bool builtinEnabled, IReadOnlyDictionary<string, bool>? overrides)
    {
        // A disabled master switch or a null list gives an empty array, never null.
        if (!builtinEnabled || rules == null) return Array.Empty<AttackRule>();
        // An override for the rule's Id wins whether it is true or false. Rules without an
        // override, or all rules when overrides is null, fall back to DefaultEnabled. Key matching
        // follows the dictionary's own comparer, and the result is a new list in input order.
        return rules.Where(r => overrides != null && overrides.TryGetValue(r.Id, out var on) ? on : r.DefaultEnabled).ToList();
    }

    /// <summary>
    /// Each rule's patterns are alternatives. SQLI-TAUT's first pattern captures the left operand
    /// and requires \1 on the right, so "' or 'a'='a" matches and "' or 'a'='b" does not.
    /// PATH-TRAV's first pattern needs two or more consecutive ../ or ..\ steps, so "../a" alone
    /// does not match but "../../a" does. ENC-EVADE is the only rule built with matchRaw true,
    /// because its patterns look for percent escapes such as %00 and %252e in the text itself.
    /// Literals in the patterns are written in lower case.
    /// </summary>
    private static IReadOnlyList<AttackRule> Build() => new List<AttackRule>
    {
        Rule("MELNERIO-0000-0001", "SQLI-TIME", "SQL 注入：時間延遲", "高",
            "含使資料庫延遲回應的 SQL 語法，例：1' and sleep(5)-- 、waitfor delay '0:0:5'",
            new[] { "sleep", "waitfor", "benchmark" },
            @"\b(pg_)?sleep\s*\(\s*\d+(\.\d+)?\s*\)",
            @"\bwaitfor\s+delay\s+'\d",
            @"\bbenchmark\s*\(\s*\d+\s*,"),
        Rule("MELNERIO-0000-0002", "SQLI-STACK", "SQL 注入：聯集／堆疊查詢", "高",
            "含 union select 或以分號串接的第二道 SQL 指令，例：1 union select user,password from users",
            new[] { "union", ";", "xp_cmdshell" },
            @"\bunion(\s+all)?\s+select\b",
            @";\s*(drop|delete|insert|update|truncate|shutdown|declare|exec|execute)\s",
            @"\bxp_cmdshell\b"),
        Rule("MELNERIO-0000-0003", "SQLI-TAUT", "SQL 注入：恆真條件", "中",
            "以引號閉合後接恆真條件，例：' or '1'='1",
            new[] { "'", "\"", " or " },
            @"['""]\s*\)*\s*or\s+['""]?(\w+)['""]?\s*=\s*['""]?\1\b",
            @"\bor\s+1\s*=\s*1\s*(--|#|/\*|$)"),
        Rule("MELNERIO-0000-0004", "XSS", "跨站腳本", "高",
            "含可執行的腳本標籤、javascript: 或事件屬性，例：<script>alert(1)</script>",
            new[] { "<script", "javascript", "<svg", "<img", "<iframe", "<body", " on" },
            @"<script[\s>/]",
            @"javascript\s*:\s*(alert|prompt|confirm|eval|document\.)",
            @"<(svg|img|body|iframe|input|details|video|audio)\b[^>]{0,300}?\son(error|load|mouseover|focus|toggle|start)\s*="),
        Rule("MELNERIO-0000-0005", "PATH-TRAV", "路徑穿越", "高",
            "以 ../ 等方式嘗試讀取網站目錄以外的檔案，例：../../../windows/win.ini",
            new[] { "../", "..\\", "passwd", "win.ini", "boot.ini" },
            @"(\.\.[/\\]){2,}",
            @"/etc/(passwd|shadow)\b",
            @"\b(win|boot|system)\.ini\b"),
        Rule("MELNERIO-0000-0006", "CMD-INJ", "OS 命令注入", "高",
            "以 ; | & ` $( 串接作業系統命令，例：1;whoami",
            new[] { ";", "|", "&", "`", "$(" },
            @"[;|&`]\s*(whoami|id|uname\s+-a|ipconfig|ifconfig|net\s+user|cat\s+/etc/passwd)\s*($|[;|&`#])",
            @"[;|&`]\s*(ping\s+-[nc]\s*\d|nslookup\s|wget\s+https?:|curl\s+https?:|powershell\b|cmd(\.exe)?\s+/c\b)",
            @"\$\(\s*(whoami|id|uname|cat|curl|wget|sleep)\b"),
        Rule("MELNERIO-0000-0007", "ENC-EVADE", "編碼繞過", "高",
            "以 UTF-8 過長編碼、雙重 URL 編碼或空字元繞過檢查，例：%c0%ae%c0%ae/、%252e%252e/、%00",
            new[] { "%c0", "%c1", "%25", "%00" },
            matchRaw: true,
            @"%c0%(ae|af)",
            @"%c1%(9c|1c)",
            @"%25(2e|2f|5c|00|3c)",
            @"%00"),
        Rule("MELNERIO-0000-0008", "TPL-INJ", "樣板／表達式注入", "中",
            "含樣板或表達式語法（含 JNDI 查詢），例：${7*7}、{{7*7}}、${jndi:ldap://…}",
            new[] { "${", "{{", "#{", "%{" },
            @"\$\{\s*jndi\s*:",
            @"\$\{[^}]{0,50}\$\{\s*(lower|upper|env|::-)",
            @"[$#]\{\s*\d+\s*[*+]\s*\d+\s*\}",
            @"\{\{\s*(\d+\s*[*+]\s*\d+|[^}]{0,80}(__class__|__globals__|config\.))",
            @"%\{\s*[#(@]"),
        Rule("MELNERIO-0000-0009", "WEBSHELL", "網頁木馬／後門程式碼", "高",
            "含執行外部輸入的程式碼（網頁木馬特徵），例：<?php eval($_POST['x']); ?>",
            new[] { "eval", "assert", "system", "passthru", "shell_exec", "popen", "<?php", "wscript.shell", "request" },
            @"\b(eval|assert)\s*\(\s*(base64_decode|gzinflate|str_rot13|\$_(post|get|request|cookie))",
            @"\b(system|passthru|shell_exec|exec|popen|proc_open)\s*\(\s*\$_(get|post|request|cookie)",
            @"<\?php\b",
            @"\b(eval|execute)\s*\(?\s*request\s*[.(\[]",
            @"wscript\.shell"),
        Rule("MELNERIO-0000-0010", "HIDDEN-IFRAME", "隱藏框架／外部腳本植入", "中",
            "含看不見的 iframe 或載入外部腳本的標籤（掛馬、SEO 垃圾連結常見手法）",
            new[] { "<iframe", "<script" },
            @"<iframe\b[^>]{0,300}?\b(width|height)\s*=\s*[""']?[01][""'\s>]",
            @"<iframe\b[^>]{0,300}?(display\s*:\s*none|visibility\s*:\s*hidden)",
            @"<script\b[^>]{0,300}?\bsrc\s*=\s*[""']?(https?:)?//"),
        Rule("MELNERIO-0000-0011", "JS-OBFUSC", "混淆的惡意腳本", "中",
            "含常見的 JavaScript 混淆或動態寫入手法，例：eval(function(p,a,c,k,e,d)…)",
            new[] { "eval", "document.write", "fromcharcode" },
            @"eval\s*\(\s*function\s*\(\s*p\s*,\s*a\s*,\s*c\s*,\s*k\s*,\s*e\s*,\s*[dr]\s*\)",
            @"document\.write\s*\(\s*unescape\s*\(",
            @"string\.fromcharcode\s*\(\s*\d+\s*,\s*\d+\s*,\s*\d+"),
    };

    /// <summary>
    /// Shorthand for the common case: it forwards to the full overload with matchRaw set to false.
    /// </summary>
    private static AttackRule Rule(string id, string code, string name, string severity, string desc,
        string[] prefilters, params string[] patterns) =>
        Rule(id, code, name, severity, desc, prefilters, false, patterns);

    /// <summary>
    /// DefaultEnabled is fixed to true here, so every rule from Build starts enabled unless
    /// ResolveEnabled finds an override for it.
    /// </summary>
    private static AttackRule Rule(string id, string code, string name, string severity, string desc,
        string[] prefilters, bool matchRaw, params string[] patterns) =>
        new()
        {
            Id = id,
            Code = code,
            Name = name,
            Severity = severity,
            DefaultEnabled = true,
            Prefilters = prefilters,
            Patterns = patterns,
            MatchRaw = matchRaw,
            Description = desc,
        };
}
