/*
 * Checks a rule pack header and its rule list against size limits and field formats, and returns
 * human-readable problem messages instead of throwing. CheckHeader and CheckContent each return a
 * list, and an empty list means the input is acceptable. CheckContent runs CheckRule on each rule.
 * CheckRule checks the shared fields, then the requirements of the rule's action, and then hands
 * web-domain and threshold-parameter checks to CheckWebRule. Every regex pattern is compiled with
 * a 100 ms timeout and run against a lazily built set of stress strings, and any pattern that
 * times out is rejected. The limit constants are also read by the writer.
 */
using System.Text.RegularExpressions;

namespace MELNERIO.Security.RulePack;

/// <summary>
/// 規則包本身的欄位檢查。
/// 這邊只管「內容」：編號格式、動作、正則語法。簽章／加密／版本比新舊不在這裡。
/// </summary>
public static class RulePackValidator
{
    // ---- 各欄位上限 -----------------------------------------------------------------
    public const int MaxFileBytes = 2 * 1024 * 1024;
    /// <summary>
    /// This limit is not checked here; the writer compares it with the size of the header after it
    /// is serialized to UTF-8 JSON.
    /// </summary>
    public const int MaxHeaderBytes = 16 * 1024;
    /// <summary>
    /// Bounds both the header's RuleCount and the actual length of the rule list.
    /// </summary>
    public const int MaxRules = 1000;
    public const int MaxPatternLength = 2000;
    public const int MaxPatternsPerRule = 20;
    public const int MaxPrefilters = 20;
    public const int MaxPrefilterLength = 200;
    public const int MaxNameLength = 100;
    public const int MaxDescriptionLength = 2000;
    public const int MaxCves = 20;
    public const int MaxNoteLength = 500;

    // ---- 資料庫內容檢查與網頁層的適用範圍 --------------------------------------------
    public const string DomainDbContent = "db-content";
    /// <summary>
    /// These match the strings in WebDomains. IsWebDomain searches that list, and CheckWebRule
    /// compares a lowercased domain with these constants.
    /// </summary>
    public const string DomainWebUrl = "web-url";
    public const string DomainWebAgent = "web-agent";
    public const string DomainWebProbe = "web-probe";
    public const string DomainWebBehavior = "web-behavior";

    /// <summary>
    /// <paramref name="domain"/> 是否為網頁層的適用範圍（不分大小寫）。
    /// </summary>
    public static bool IsWebDomain(string domain) =>
        domain is not null && WebDomains.Contains(domain.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Applies to each single IsMatch call during the stress test, not to the whole test.
    /// </summary>
    public static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);

    // 網頁層的適用範圍。
    public static readonly IReadOnlyList<string> WebDomains = ["web-url", "web-agent", "web-probe", "web-behavior"];

    // 門檻參數（只有 web-behavior 允許）。
    public const int MaxParameters = 20;
    /// <summary>
    /// A valid value is finite and in the range (0, 100000], so 100000 passes and 100000.5 or 0
    /// fails.
    /// </summary>
    public const double MaxParameterValue = 100_000.0;
    /// <summary>
    /// Matches a letter followed by up to 39 letters or digits, so names are 1 to 40 characters
    /// long; "rate2" passes, while "2rate" and "max_hits" fail.
    /// </summary>
    private static readonly Regex ParamNameRx = new(@"^[A-Za-z][A-Za-z0-9]{0,39}$",
        RegexOptions.CultureInvariant);

    // ---- 規則編號 MELNERIO-年-四碼流水號 ------------------------------------------------
    private static readonly Regex IdRx = new(@"^MELNERIO-\d{4}-\d{4}$",
        RegexOptions.CultureInvariant);
    // MELNERIO-0000 為產品內建規則保留；MELNERIO-0000-02xx 是網頁行為規則（web-behavior；只能修改或下架）。
    private static readonly Regex BehaviorIdRx = new(@"^MELNERIO-0000-02\d{2}$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a lowercase letter followed by 1 to 30 lowercase letters, digits or hyphens. The
    /// match is case-sensitive on the trimmed value, so "Web-URL" fails here even though later
    /// checks lowercase the domain.
    /// </summary>
    private static readonly Regex DomainRx = new(@"^[a-z][a-z0-9-]{1,30}$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// "CVE-2021-44228" passes; the sequence part allows 4 to 7 digits.
    /// </summary>
    private static readonly Regex CveRx = new(@"^CVE-\d{4}-\d{4,7}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The action is trimmed and lowercased before this lookup, so " Update" is accepted.
    /// </summary>
    public static readonly IReadOnlyList<string> Actions = ["add", "update", "retire"];
    /// <summary>
    /// Severity is compared exactly, without trimming, so " 高" is rejected.
    /// </summary>
    public static readonly IReadOnlyList<string> Severities = ["高", "中", "低"];

    // 檢查災難性回溯用的極端字串：每種字元各一組短（40 字後接失敗字元）與長（4000 字）的
    // 連續字串，再加上幾個巢狀量詞常見的重複形狀。每個字串最多 4000 字。
    private static readonly Lazy<string[]> StressInputs = new(() =>
    {
        // The list holds 34 strings: two for each of the 14 characters below, plus six repeated
        // shapes.
        var inputs = new List<string>();
        string alnum = "a1 <'%./\\-_=x\"";
        for (int i = 0; i < alnum.Length; i++)
        {
            char c = alnum[i];
            // The failing "!" after 40 repeats forces an overall mismatch, which makes a
            // backtracking engine try every split of the run.
            inputs.Add(new string(c, 40) + "!");
            // A long run with no failing tail catches patterns whose cost grows with input length
            // even when they match.
            inputs.Add(new string(c, 4000));
        }

        // 1 + 7 × 500 = 3501 characters.
        inputs.Add("'" + string.Concat(Enumerable.Repeat(" or 1+1", 500)));
        // 3 × 1300 = 3900 characters; the same count applies to the "%25" and "<a " lines.
        inputs.Add(string.Concat(Enumerable.Repeat("../", 1300)));
        inputs.Add(string.Concat(Enumerable.Repeat("%25", 1300)));
        // 4 × 1000 = 4000 characters, exactly at the cap.
        inputs.Add(string.Concat(Enumerable.Repeat("{{1*", 1000)));
        inputs.Add(string.Concat(Enumerable.Repeat("<a ", 1300)));
        inputs.Add(string.Concat(Enumerable.Repeat("ab", 2000)));
        // Enforces the 4000-character cap; every string above is already within it.
        return inputs.Select(s => s.Length > 4000 ? s[..4000] : s).ToArray();
    });

    // ---- 檔頭 -----------------------------------------------------------------------

    /// <summary>回傳問題清單；空的代表可以打包。</summary>
    public static List<string> CheckHeader(RulePackHeader? h)
    {
        // Every check runs, so a single call reports all header problems together.
        var issues = new List<string>();
        if (h is null)
        {
            issues.Add("缺少檔頭。");
            return issues;
        }
        // PackId is compared, ordinally and case-sensitively, only when the version parses. The
        // writer overwrites PackId before it validates, so this mismatch can only come from other
        // callers.
        if (!RulePackVersion.TryParse(h.Version, out var ver))
            issues.Add($"版本格式不正確：{h.Version}（應為 年.月.日.序號，例 2026.11.01.1）");
        else if (!string.Equals(h.PackId, ver.PackId, StringComparison.Ordinal))
            issues.Add($"規則包編號應為 {ver.PackId}，檔頭為 {h.PackId}。");
        // Length is counted in UTF-16 characters, so the Chinese characters of an issuer name
        // count one each.
        if (string.IsNullOrWhiteSpace(h.Issuer) || h.Issuer.Length > 50)
            issues.Add("發行者不可空白、最多 50 字。");
        if (h.Note is { Length: > MaxNoteLength })
            issues.Add($"說明最多 {MaxNoteLength} 字。");
        // The writer sets RuleCount from the rule list before validating, so this fires there only
        // when the list itself has more than 1000 rules.
        if (h.RuleCount is < 0 or > MaxRules)
            issues.Add($"規則數必須介於 0～{MaxRules}。");
        // A null map counts as empty. Version.TryParse needs at least major.minor, so "2.2" passes
        // and "2" is reported.
        foreach (var (comp, ver2) in h.MinProductVersion ?? new())
            if (string.IsNullOrWhiteSpace(comp) || !Version.TryParse(ver2, out _))
                issues.Add($"適用產品版本格式不正確：{comp}＝{ver2}");
        return issues;
    }

    // ---- 內容 -----------------------------------------------------------------------

    public static List<string> CheckContent(RulePackContent? content)
    {
        var issues = new List<string>();
        // A null content and a null rule list give the same single message.
        if (content?.Rules is null)
        {
            issues.Add("缺少規則清單。");
            return issues;
        }
        // Returning early skips every per-rule check, which also keeps an oversized pack from
        // running the regex stress test up to 34 times for each pattern.
        if (content.Rules.Count > MaxRules)
        {
            issues.Add($"規則數 {content.Rules.Count} 超過上限 {MaxRules}。");
            return issues;
        }
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < content.Rules.Count; i++)
        {
            var r = content.Rules[i];
            // The label is the id as written, untrimmed, or the 1-based position when the id is
            // blank; for example, a third rule with no id is labelled "第 3 條". The r?.Id handles a
            // null entry before the next line reports it.
            string where = string.IsNullOrWhiteSpace(r?.Id) ? $"第 {i + 1} 條" : r.Id;
            if (r is null) { issues.Add($"{where}：內容是空的。"); continue; }
            // Each message from CheckRule is prefixed with the rule's label.
            foreach (var m in CheckRule(r)) issues.Add($"{where}：{m}");
            // Duplicates are compared trimmed and case-insensitively, so " melnerio-2026-0001" and
            // "MELNERIO-2026-0001" collide; rules with blank ids are not counted.
            if (!string.IsNullOrWhiteSpace(r.Id) && !ids.Add(r.Id.Trim()))
                issues.Add($"{where}：編號重複。");
        }
        return issues;
    }

    /// <summary>
    /// A lazy iterator, so messages come out in check order and CheckContent consumes them all.
    /// </summary>
    private static IEnumerable<string> CheckRule(RulePackRule r)
    {
        string id = r.Id?.Trim() ?? "";
        // A null action becomes "" and fails the Actions lookup below.
        string action = r.Action?.Trim().ToLowerInvariant() ?? "";
        if (!IdRx.IsMatch(id))
            yield return "編號格式應為 MELNERIO-年-流水號（例 MELNERIO-2026-0012）。";
        if (!DomainRx.IsMatch(r.Domain?.Trim() ?? ""))
            yield return "適用範圍（domain）格式不正確。";
        // An unknown action stops all further checks. The id and domain messages above are still
        // reported, but no field checks follow.
        if (!Actions.Contains(action)) { yield return "動作（action）只能是 add、update、retire。"; yield break; }

        // "MELNERIO-0000-0201" satisfies IdRx, so this separate check is what keeps add from using
        // the reserved series.
        if (action == "add" && id.StartsWith("MELNERIO-0000-", StringComparison.Ordinal))
            yield return "MELNERIO-0000 為產品內建規則保留，新增規則請用 MELNERIO-年-流水號。";
        // A null Name means the field is not supplied, which matters for update. A supplied Name
        // must not be blank, and its length is counted before trimming.
        if (r.Name is not null && (r.Name.Trim().Length == 0 || r.Name.Length > MaxNameLength))
            yield return $"名稱不可空白、最多 {MaxNameLength} 字。";
        if (r.Description is { Length: > MaxDescriptionLength })
            yield return $"說明最多 {MaxDescriptionLength} 字。";
        if (r.Severity is not null && !Severities.Contains(r.Severity))
            yield return "等級只能是 高、中、低。";
        if (r.Category is not null && (r.Category.Trim().Length == 0 || r.Category.Length > 20))
            yield return "分類不可空白、最多 20 字。";
        // Each bad CVE entry yields its own message; a null entry is matched as "" and is
        // reported.
        if (r.Cve is not null)
        {
            if (r.Cve.Count > MaxCves) yield return $"CVE 最多 {MaxCves} 個。";
            foreach (var c in r.Cve) if (!CveRx.IsMatch(c ?? "")) yield return $"CVE 編號格式不正確：{c}";
        }
        if (r.Prefilter is not null)
        {
            if (r.Prefilter.Count > MaxPrefilters) yield return $"粗篩字串最多 {MaxPrefilters} 個。";
            // One message is yielded for each bad prefilter, so the same text can appear several
            // times for one rule.
            foreach (var p in r.Prefilter)
                if (string.IsNullOrWhiteSpace(p) || p.Length > MaxPrefilterLength
                    || p.Any(char.IsControl))
                    yield return $"粗篩字串不可空白、不可含控制字元、每個最多 {MaxPrefilterLength} 字。";
        }
        if (r.Patterns is not null)
        {
            if (r.Patterns.Count > MaxPatternsPerRule) yield return $"正則最多 {MaxPatternsPerRule} 個。";
            // The pattern index is 1-based, and the reason from CheckPattern is appended directly
            // after it.
            for (var i = 0; i < r.Patterns.Count; i++)
            {
                string? bad = CheckPattern(r.Patterns[i]);
                if (bad is not null) yield return $"第 {i + 1} 個正則{bad}";
            }
        }
        // Retire has no extra requirements beyond the shared format checks above.
        if (action == "add")
        {
            if (string.IsNullOrWhiteSpace(r.Name))
                yield return "新增規則必須有名稱。";
            // 資料庫內容檢查規則（db-content）必須有粗篩字串、正則與等級。
            if (string.Equals(r.Domain?.Trim(), DomainDbContent, StringComparison.OrdinalIgnoreCase))
            {
                // Empty lists are rejected as well as null ones, because each check tests for at
                // least one entry.
                if (r.Prefilter is null || r.Prefilter.Count == 0)
                    yield return "資料庫內容檢查規則必須至少有 1 個粗篩字串。";
                if (r.Patterns is null || r.Patterns.Count == 0)
                    yield return "資料庫內容檢查規則必須至少有 1 個正則。";
                if (string.IsNullOrWhiteSpace(r.Severity))
                    yield return "資料庫內容檢查規則必須指定等級（高／中／低）。";
            }
        }
        else if (action == "update")
        {
            // 只修改門檻參數的規則一定要附 description。
            bool changesSomethingElse = r.Name is not null || r.Cve is not null || r.Category is not null
                || r.Severity is not null || r.DefaultEnabled is not null || r.Prefilter is not null
                || r.Patterns is not null || r.MatchRaw is not null;
            // Description and Parameters are left out of changesSomethingElse. An update that
            // carries only Parameters therefore still needs a Description, while an update that
            // carries only a Description passes.
            if (!changesSomethingElse && r.Description is null)
                yield return r.Parameters is not null
                    ? "只修改門檻參數時，也必須附 description（說明修改內容）；否則 ZoneEye 2.2 以前的版本會拒絕整個規則包。"
                    : "修改規則至少要有一個要修改的欄位。";
            // For update, null means "leave unchanged", but an empty list would clear the field,
            // so it is rejected.
            if (r.Prefilter is not null && r.Prefilter.Count == 0)
                yield return "修改後的粗篩字串不可為空清單。";
            if (r.Patterns is not null && r.Patterns.Count == 0)
                yield return "修改後的正則不可為空清單。";
        }
        // 網頁層規則（web-url／web-agent／web-probe／web-behavior）與門檻參數另有規矩。
        foreach (var m in CheckWebRule(r, id, action)) yield return m;
    }

    // ---- 網頁層規則與門檻參數 ---------------------------------------------------------

    private static IEnumerable<string> CheckWebRule(RulePackRule r, string id, string action)
    {
        // Lowercased here, unlike the case-sensitive DomainRx check, so the comparisons below
        // ignore case.
        string domain = r.Domain?.Trim().ToLowerInvariant() ?? "";

        // Parameters are checked before the web-domain gate, so a db-content rule that has
        // parameters is still reported.
        if (r.Parameters is not null)
        {
            if (domain != DomainWebBehavior)
                yield return "門檻參數（parameters）只能用在 web-behavior（行為規則）。";
            else
            {
                // The count check does not stop the loop; every entry is still checked by name and
                // value.
                if (r.Parameters.Count > MaxParameters) yield return $"門檻參數最多 {MaxParameters} 個。";
                if (action == "update" && r.Parameters.Count == 0) yield return "修改後的門檻參數不可為空清單。";
                foreach (var kv in r.Parameters)
                    if (!ParamNameRx.IsMatch(kv.Key ?? ""))
                        yield return $"門檻參數名稱格式不正確：{kv.Key}（英文字母開頭、只含英數字、最多 40 字）";
                    else if (!double.IsFinite(kv.Value) || kv.Value <= 0 || kv.Value > MaxParameterValue)
                        yield return $"門檻參數 {kv.Key} 的值必須大於 0、不超過 {MaxParameterValue:0}。";
            }
        }

        // Non-web domains, db-content among them, have no further checks.
        if (!IsWebDomain(domain)) yield break;

        // web-behavior exits this block early, so the later severity and add requirements never
        // apply to it.
        if (domain == DomainWebBehavior)
        {
            // 行為規則的判斷方式寫在程式內，只能修改或下架內建規則，也不能掛上粗篩字串與正則。
            if (action == "add")
                yield return "行為規則（web-behavior）的判斷方式寫在程式內，不能由規則更新檔新增；只能修改或下架內建的 MELNERIO-0000-02xx。";
            else if (!BehaviorIdRx.IsMatch(id))
                yield return "行為規則（web-behavior）只能修改或下架內建的 MELNERIO-0000-02xx。";
            // A non-null field is rejected even when it is an empty list.
            if (r.Prefilter is not null || r.Patterns is not null || r.MatchRaw is not null)
                yield return "行為規則（web-behavior）沒有粗篩字串與正則，只能調整名稱、等級、預設啟用、說明與門檻參數。";
            yield break;
        }
        // This applies to every action; an empty pattern list is allowed.
        if (domain == DomainWebAgent && r.Patterns is { Count: > 0 })
            // web-agent 以粗篩字串（工具名稱）比對 User-Agent，不執行正則。
            yield return "掃描工具規則（web-agent）以粗篩字串（工具名稱）比對 User-Agent，不可有正則。";
        // The rest of the checks apply only to new web rules.
        if (action != "add") yield break;
        if (string.IsNullOrWhiteSpace(r.Severity))
            yield return "網站規則必須指定等級（高／中／低）。";

        // The guards make each case fire only when its required list is missing or empty;
        // web-behavior has already returned above.
        switch (domain)
        {
            case DomainWebUrl when (r.Patterns is null || r.Patterns.Count == 0):
                yield return "網址特徵規則（web-url）必須至少有 1 個正則。";
                break;
            case DomainWebAgent when (r.Prefilter is null || r.Prefilter.Count == 0):
                yield return "掃描工具規則（web-agent）必須至少有 1 個粗篩字串。";
                break;
            case DomainWebProbe when (r.Prefilter is null || r.Prefilter.Count == 0):
                yield return "敏感路徑探測規則（web-probe）必須至少有 1 個粗篩字串。";
                break;
        }
    }

    /// <summary>正則能不能用；不能用回傳原因，能用回傳 null。</summary>
    public static string? CheckPattern(string? pattern)
    {
        // Null and empty both give the same reason.
        if (string.IsNullOrEmpty(pattern)) return "是空的。";
        // Length is checked before compiling, so an oversized pattern is never compiled.
        if (pattern.Length > MaxPatternLength) return $"超過 {MaxPatternLength} 字。";
        Regex rx;
        try
        {
            // Compiling throws ArgumentException for bad syntax or options.
            rx = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
        }
        catch (ArgumentException ex)
        {
            // The .NET parser's message is appended to explain the syntax error.
            return "無法編譯：" + ex.Message;
        }
        // 逐一以極端字串測試；任一逾時即視為有災難性回溯。
        foreach (var input in StressInputs.Value)
        {
            try
            {
                // The match result is ignored; only whether the call hits the timeout matters. A
                // pattern that passes can still spend just under 100 ms on each of the 34 inputs.
                rx.IsMatch(input);
            }
            catch (RegexMatchTimeoutException)
            {
                return "以極端字串測試時逾時（可能有災難性回溯，例如 (a+)+ 這類巢狀重複），請改寫。";
            }
        }
        // Null means the pattern compiled and survived every stress input.
        return null;
    }
}
