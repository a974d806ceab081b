/*
 * Turns parsed web log entries into per-client-IP findings. Observe resolves the client IP and
 * drops whitelisted IPs and excluded paths. It then runs user-agent and URL signature rules, plus
 * sliding-window checks for 404 scans, probe paths, 500 bursts, unusual methods, repeated POSTs
 * and latency spikes judged against a per-path baseline. Each check that crosses its threshold
 * calls Hit, which folds the event into one WebFinding keyed by IP, signal, rule and title;
 * Findings and TakeChanged rebuild the cross-signal aggregates first, and Prune drops reported,
 * quiet findings. Per-IP, per-pair and per-path state sits in capped dictionaries that evict the
 * least recently seen tenth when full.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using EvnoRio.DbKeyword;

namespace EvnoRio.WebLog;

/// <summary>
/// Web 日誌跡象偵測器。以「單一 client IP」的時間窗聚合 → 跡象；
/// 時間一律 <see cref="DateTime.Kind"/>=Utc；視窗以時間戳判斷（離線分析歷史不會失效）；計數器有上限。
///
/// 【偏誤注意】不要把「跡象數量」直接當嚴重度 — 它對「掃描步道」不成比例；多跡象請看 web-aggregate 規則。
/// </summary>
public sealed class WebSignalDetector
{
    /// <summary>
    /// Behavior rules looked up by ID among the web-behavior rules. Any of them can be null, which
    /// switches off that check in Observe and makes its thresholds fall back to the option
    /// defaults.
    /// </summary>
    private readonly AttackRule? _scan, _brute, _delay, _errors, _method, _aggregate;
    private readonly WebSignalOptions _o;
    /// <summary>
    /// Copied onto every WebFinding created here, so findings from several log sources can be told
    /// apart.
    /// </summary>
    private readonly string _sourceKey;
    /// <summary>
    /// Trimmed, lower-cased path prefixes. A stem starting with any of them is skipped before any
    /// state is touched.
    /// </summary>
    private readonly string[] _exclusions;

    /// <summary>各類門檻 = 規則庫參數（參數覆寫 ∨ .melnerio 覆寫 ∨ 程式預設）。</summary>
    private readonly TimeSpan _scanWindow, _probeWindow, _bruteWindow, _delayWindow, _errWindow, _methodWindow, _aggWindow;
    /// <summary>
    /// Resolved once in the constructor through Int, so each is a rounded positive parameter capped
    /// at int.MaxValue.
    /// </summary>
    private readonly int _scan404, _scanDistinct, _probeDistinct, _brutePosts, _delayMinMs, _delayMinCount, _delaySpread, _delayBaselineMax, _delayMinBaseline, _errCount, _methodCount, _aggSignals;
    /// <summary>
    /// Counts every entry passed to Observe, including ones later dropped for an empty IP, the
    /// whitelist or an excluded path; TopIp divides by it.
    /// </summary>
    public long Observed { get; private set; }
    public long Whitelisted { get; private set; }
    public long Excluded { get; private set; }
    /// <summary>
    /// Counts entries that reached the URL signature loop, after the special-character and
    /// static-resource prefilters.
    /// </summary>
    public long UrlChecks { get; private set; }

    /// <summary>
    /// Number of rules accepted into the four web domains. Agent rules with no usable prefilter
    /// tokens and rules of other domains are not counted.
    /// </summary>
    public int ActiveRuleCount { get; }

    private readonly List<AttackRule> _urlRules = new();
    /// <summary>
    /// Agent tokens are stored trimmed and lower-cased so they can be matched ordinally against the
    /// lower-cased user agent.
    /// </summary>
    private readonly List<AgentRule> _agentRules = new();
    // rule-only 的 web-probe 規則（只有 .melnerio 才會出現，內建集沒有）
    private readonly List<AttackRule> _probeRules = new();

    /// <summary>
    /// Sorts rules by Domain, resolves every threshold and parses the whitelist. A later behavior
    /// rule with the same Id, compared case-insensitively, replaces the earlier one.
    /// </summary>
    public WebSignalDetector(IReadOnlyList<AttackRule> rules, WebSignalOptions? options = null, string sourceKey = "")
    {
        _o = options ?? new WebSignalOptions();
        _sourceKey = sourceKey;

        var behavior = new Dictionary<string, AttackRule>(StringComparer.OrdinalIgnoreCase);
        // A null rule list is treated as empty; the detector then runs with option defaults and no
        // active checks.
        foreach (var r in rules ?? Array.Empty<AttackRule>())
        {
            if (r is null) continue;
            switch (r.Domain)
            {
                case "web-url":
                    _urlRules.Add(r);
                    break;
                case "web-agent":
                    var toks = r.Prefilters.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim().ToLowerInvariant()).ToArray();
                    if (toks.Length == 0) break; // agent 規則空 prefilter = 對每行 fallback 掃所有 pattern（CPU 殺手）
                    _agentRules.Add(new AgentRule { Rule = r, Tokens = toks });
                    break;
                case "web-probe":
                    _probeRules.Add(r);
                    break;
                case "web-behavior":
                    behavior[r.Id] = r;
                    break;
                default:
                    // Unknown domains continue the loop, so they skip the ActiveRuleCount
                    // increment.
                    continue;
            }
            ActiveRuleCount++;
        }
        // A missing ID leaves the field null, which disables that section of Observe.
        behavior.TryGetValue("MELNERIO-0000-0201", out _scan);
        behavior.TryGetValue("MELNERIO-0000-0202", out _brute);
        behavior.TryGetValue("MELNERIO-0000-0203", out _delay);
        behavior.TryGetValue("MELNERIO-0000-0204", out _errors);
        behavior.TryGetValue("MELNERIO-0000-0205", out _method);
        behavior.TryGetValue("MELNERIO-0000-0207", out _aggregate);

        // 門檻 = 規則庫參數（參數覆寫 ∨ .melnerio 覆寫 ∨ 程式預設）
        _scanWindow = Minutes(_scan, "windowMinutes", _o.ScanWindow);
        _scan404 = Int(_scan, "notFoundCount", _o.Scan404Count);
        _scanDistinct = Int(_scan, "distinctPaths", _o.Scan404DistinctPaths);
        // Probe thresholds come from the scan rule because probe hits are reported as WEB-SCAN
        // under that rule.
        _probeWindow = Minutes(_scan, "probeWindowMinutes", _o.ProbeWindow);
        _probeDistinct = Int(_scan, "probeDistinct", _o.ProbeDistinct);
        _bruteWindow = Minutes(_brute, "windowMinutes", _o.BruteWindow);
        _brutePosts = Int(_brute, "postCount", _o.BrutePostCount);
        _delayWindow = Minutes(_delay, "windowMinutes", _o.DelayWindow);
        _delayMinMs = Int(_delay, "minMs", _o.DelayMinMs);
        _delayMinCount = Int(_delay, "minCount", _o.DelayMinCount);
        _delaySpread = Int(_delay, "maxSpreadMs", _o.DelayMaxSpreadMs);
        _delayBaselineMax = Int(_delay, "baselineMaxMs", _o.DelayBaselineMaxMs);
        _delayMinBaseline = Int(_delay, "minBaselineSamples", _o.DelayMinBaselineSamples);
        _errWindow = Minutes(_errors, "windowMinutes", _o.ErrWindow);
        _errCount = Int(_errors, "errorCount", _o.Err500Count);
        _methodWindow = Minutes(_method, "windowMinutes", _o.MethodWindow);
        _methodCount = Int(_method, "count", _o.MethodCount);
        _aggWindow = Minutes(_aggregate, "windowMinutes", _o.AggregateWindow);
        // Floored at 2, so a single signal type never produces an aggregate.
        _aggSignals = Math.Max(2, Int(_aggregate, "signals", _o.AggregateSignals));

        _exclusions = _o.PathExclusions.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim().ToLowerInvariant()).ToArray();

        foreach (var w in _o.Whitelist)
        {
            var s = (w ?? "").Trim();
            if (s.Length == 0) continue;
            // Values containing a slash are CIDR networks, and one that fails to parse is dropped
            // silently. Every other value is matched as an exact IP string, case-insensitively.
            if (s.Contains('/'))
            {
                try { _whiteNets.Add(IPNetwork.Parse(s)); } catch { }
            }
            else _whiteIps.Add(s);
        }
    }

    /// <summary>
    /// Resolves a threshold in this order: a positive override under the key rule Id plus ':' plus
    /// name, then BuiltinWebRules.Param if it gives a finite positive value, otherwise the default.
    /// For example, an override of 0 is ignored and the lookup moves on.
    /// </summary>
    private double Param(AttackRule? rule, string name, double def)
    {
        if (rule is null) return def;
        if (_o.ParameterOverrides is not null && _o.ParameterOverrides.TryGetValue(rule.Id + ":" + name, out var o) && o > 0) return o;
        var builtin = BuiltinWebRules.Param(rule, name, def); // 內建規則有解析過 .melnerio 覆寫，否則 = 預設
        return builtin is > 0 && !double.IsNaN(builtin) && !double.IsInfinity(builtin) ? builtin : def;
    }

    /// <summary>
    /// Example: a parameter of 4.6 rounds to 5. Values above int.MaxValue are clamped before the
    /// cast.
    /// </summary>
    private int Int(AttackRule? rule, string name, int def) => (int)Math.Min(int.MaxValue, Math.Round(Param(rule, name, def)));

    /// <summary>
    /// Windows are capped at 1440 minutes, one day. Non-positive values do not arrive here because
    /// Param falls back to the default.
    /// </summary>
    private TimeSpan Minutes(AttackRule? rule, string name, TimeSpan def) => TimeSpan.FromMinutes(Math.Min(1440, Param(rule, name, def.TotalMinutes)));

    /// <summary>來源裡請求量最大的 IP 與它佔全部觀察請求的比例（異常監控用）。</summary>
    public (string Ip, double Share) TopIp()
    {
        // Returns an empty IP and zero share before any tracked traffic. Example: 300 of 1,000
        // observed entries from one IP gives 0.3. Observed also counts whitelisted and excluded
        // entries, so the share is relative to every entry seen.
        if (Observed == 0 || _ipCounts.Count == 0) return ("", 0);
        var top = _ipCounts.OrderByDescending(kv => kv.Value).First();
        return (top.Key, (double)top.Value / Observed);
    }

    // ---------------------------------------------------------------- 觀察

    public void Observe(W3CEntry e)
    {
        Observed++;
        var ip = e.ClientIp;
        // Only the last address in the forwarded chain, the one added by the nearest proxy, is used as the client.
        if (_o.UseForwardedFor && e.ForwardedFor.Length > 0) ip = e.ForwardedFor.Split(',')[^1].Trim();
        // An entry with no IP is counted in Observed but tracked nowhere else.
        if (ip.Length == 0) return;
        if (IsWhitelisted(ip)) { Whitelisted++; return; }

        var stem = e.UriStem;
        var stemLower = stem.ToLowerInvariant();
        if (_exclusions.Length > 0)
            foreach (var ex in _exclusions)
                if (stemLower.StartsWith(ex, StringComparison.Ordinal)) { Excluded++; return; } // 排除路徑整行跳過（不佔 per-IP/per-path 狀態）

        // IP 流量比（Top IP 監控用，不是偵測狀態）
        if (_ipCounts.Count < _o.MaxTrackedIps || _ipCounts.ContainsKey(ip))
            _ipCounts[ip] = _ipCounts.TryGetValue(ip, out var c) ? c + 1 : 1;

        var t = e.TimeUtc;
        // Fetched for every entry that gets this far, which refreshes LastSeen for eviction even
        // when no per-IP check fires.
        var st = GetIp(ip, t);

        // --- 內建：UA 工具
        if (_agentRules.Count > 0 && e.UserAgent.Length > 0)
        {
            // Only the first agent rule with a matching token raises WEB-TOOL for an entry,
            // because the outer break stops there.
            var ua = e.UserAgent.ToLowerInvariant();
            foreach (var ag in _agentRules)
            {
                var hit = false;
                foreach (var tok in ag.Tokens)
                    if (ua.Contains(tok, StringComparison.Ordinal)) { hit = true; break; }
                if (hit) { Hit(ip, "WEB-TOOL", ag.Rule, ag.Rule.Name, t, e); break; }
            }
        }

        // --- 內建：URL 命中規則（同前置字過濾後交給既有 matcher）
        if (_urlRules.Count > 0 && (e.UriQuery.Length > 0 || stem.IndexOfAny(Special) >= 0 || stem.Contains("..", StringComparison.Ordinal)))
        {
            // 純靜態資源（沒 query）不查簽章 — 路徑本身帶 .map/.css 之類不應命中；目錄穿越在 uri-stem 一樣攔得到
            if (e.UriQuery.Length > 0 || !IsStatic(stemLower))
            {
                // Reached only when the entry has a query, or has a stem with a Special character
                // or '..' that is not a listed static file.
                UrlChecks++;
                var raw = e.FullUrl;
                // Plus signs become spaces before normalizing, as in form-encoded queries, while
                // raw keeps the original. Prefilters and the matcher both see both forms.
                var norm = AttackTextNormalizer.Normalize(raw.Replace('+', ' '));
                foreach (var rule in _urlRules)
                {
                    // A rule with prefilters is skipped unless one of them appears,
                    // case-insensitively, in the raw or normalized URL. Rules without prefilters
                    // always reach the matcher, and several URL rules can hit the same entry.
                    if (rule.Prefilters.Count > 0)
                    {
                        bool pre = false;
                        foreach (var p in rule.Prefilters)
                            if (raw.Contains(p, StringComparison.OrdinalIgnoreCase) || norm.Contains(p, StringComparison.OrdinalIgnoreCase)) { pre = true; break; }
                        if (!pre) continue;
                    }
                    if (AttackRuleMatcher.Match(rule, raw, norm) == AttackMatchResult.Hit)
                        Hit(ip, "WEB-SIG", rule, rule.Name, t, e);
                }
            }
        }

        // --- RULE-ONLY：突發性已知探測路徑（一串敏感路徑 → 同 IP 加速觸發 web-scan；請求本身照常進 web-signal）
        if (_scan is not null && _probeRules.Count > 0 && IsProbe(stemLower))
        {
            // Probes maps each distinct probe stem to its latest time. Once MaxQueue stems are
            // held, new stems are ignored, but stems already held still refresh.
            if (st.Probes.Count < _o.MaxQueue || st.Probes.ContainsKey(stemLower)) st.Probes[stemLower] = t;
            // Stems last seen more than the probe window before this entry are removed, so the
            // count is the number of distinct stems inside the window.
            if (st.Probes.Count > 0)
                foreach (var k in st.Probes.Where(kv => t - kv.Value > _probeWindow).Select(kv => kv.Key).ToList()) st.Probes.Remove(k);
            // Example: with probeDistinct 3, hitting three different probe paths within the window
            // fires on the third one.
            if (st.Probes.Count >= _probeDistinct)
            {
                var probeTitle = _scan.Name + "（探測敏感路徑）";
                // The first trigger records the whole window at once: the count is the number of
                // held stems and the start is the oldest time. Each later qualifying entry adds
                // one, since the flag is not reset while this IpState exists.
                if (!st.ProbeTriggered)
                {
                    st.ProbeTriggered = true;
                    Hit(ip, "WEB-SCAN", _scan, probeTitle, t, e, st.Probes.Count, st.Probes.Values.Min());
                }
                else Hit(ip, "WEB-SCAN", _scan, probeTitle, t, e, 1, null);
            }
        }

        // --- 內建：掃描行為（大量 404 + 多樣化路徑）
        if (_scan is not null && e.Status == 404)
        {
            // Each 404 is queued with its stem. NotFoundPaths counts how many queued entries share
            // each stem, so the number of distinct paths is known without scanning the queue.
            st.NotFound.Enqueue((t, stemLower));
            st.NotFoundPaths[stemLower] = st.NotFoundPaths.TryGetValue(stemLower, out var c404) ? c404 + 1 : 1;
            // Entries leave when they are older than the scan window or the queue exceeds
            // MaxQueue. Each removal decrements its stem and removes it at zero, so the dictionary
            // count stays the number of distinct stems in the queue.
            while (st.NotFound.Count > 0 && (t - st.NotFound.Peek().T > _scanWindow || st.NotFound.Count > _o.MaxQueue))
            {
                var gone = st.NotFound.Dequeue().Path;
                if (--st.NotFoundPaths[gone] == 0) st.NotFoundPaths.Remove(gone);
            }
            // Both conditions are needed. Example: with thresholds 20 and 10, twenty 404s on one
            // path do not fire, while twenty 404s spread over ten or more paths do.
            if (st.NotFound.Count >= _scan404 && st.NotFoundPaths.Count >= _scanDistinct)
            {
                var scanTitle = _scan.Name + "（大量 404）";
                if (!st.ScanTriggered)
                {
                    st.ScanTriggered = true;
                    // Peek returns the oldest queued 404, which becomes the finding's FirstUtc.
                    Hit(ip, "WEB-SCAN", _scan, scanTitle, t, e, st.NotFound.Count, st.NotFound.Peek().T);
                }
                else Hit(ip, "WEB-SCAN", _scan, scanTitle, t, e, 1, null);
            }
        }

        // --- 內建：伺服器錯誤連發（可能被打到）
        if (_errors is not null && e.Status == 500)
        {
            // Same windowed-queue pattern as the 404 check: queue the time, drop entries older
            // than the window or over MaxQueue, and fire at the threshold.
            st.Errors.Enqueue(t);
            while (st.Errors.Count > 0 && (t - st.Errors.Peek() > _errWindow || st.Errors.Count > _o.MaxQueue)) st.Errors.Dequeue();
            if (st.Errors.Count >= _errCount)
            {
                if (!st.ErrTriggered) { st.ErrTriggered = true; Hit(ip, "WEB-ERR", _errors, _errors.Name, t, e, st.Errors.Count, st.Errors.Peek()); }
                else Hit(ip, "WEB-ERR", _errors, _errors.Name, t, e, 1, null);
            }
        }

        // --- 內建：異常 HTTP 方法
        if (_method is not null && e.Method.Length > 0 && UnusualMethods.Contains(e.Method))
        {
            // The UnusualMethods lookup ignores case, so 'put' and 'PUT' both count.
            st.Methods.Enqueue(t);
            while (st.Methods.Count > 0 && (t - st.Methods.Peek() > _methodWindow || st.Methods.Count > _o.MaxQueue)) st.Methods.Dequeue();
            if (st.Methods.Count >= _methodCount)
            {
                if (!st.MethodTriggered) { st.MethodTriggered = true; Hit(ip, "WEB-METHOD", _method, _method.Name, t, e, st.Methods.Count, st.Methods.Peek()); }
                else Hit(ip, "WEB-METHOD", _method, _method.Name, t, e, 1, null);
            }
        }

        // --- 內建：(IP,路徑) 連發嘗試 + (IP,路徑,時間) 延遲尖峰（暴力破解 / 時間盲注）
        if (_brute is not null || _delay is not null)
        {
            // ps is the per-path latency baseline. It is fetched only when the delay rule exists
            // and the entry has a non-negative time-taken.
            PathStats? ps = null;
            if (_delay is not null && e.TimeTakenMs >= 0) ps = GetPath(stemLower, t);
            // Each flag requires its own rule, so with only the brute rule loaded isSlow is always
            // false, and the other way round.
            var isPost = _brute is not null && string.Equals(e.Method, "POST", StringComparison.OrdinalIgnoreCase);
            var isSlow = _delay is not null && e.TimeTakenMs >= _delayMinMs;
            if (isPost || isSlow)
            {
                // The key joins the IP and the lower-cased stem with a newline, so POST bursts and
                // slow requests are counted per IP per path.
                var key = ip + "\n" + stemLower;
                var pair = GetPair(key, t);
                if (isPost)
                {
                    // Example: with postCount 10 and a 5-minute window, ten POSTs to one path from
                    // one IP within five minutes fire WEB-BRUTE.
                    pair.Posts.Enqueue(t);
                    while (pair.Posts.Count > 0 && (t - pair.Posts.Peek() > _bruteWindow || pair.Posts.Count > _o.MaxQueue)) pair.Posts.Dequeue();
                    if (pair.Posts.Count >= _brutePosts)
                    {
                        if (!pair.BruteTriggered) { pair.BruteTriggered = true; Hit(ip, "WEB-BRUTE", _brute!, _brute!.Name, t, e, pair.Posts.Count, pair.Posts.Peek()); }
                        else Hit(ip, "WEB-BRUTE", _brute!, _brute!.Name, t, e, 1, null);
                    }
                }
                if (isSlow)
                {
                    pair.Slow.Enqueue((t, e.TimeTakenMs));
                    while (pair.Slow.Count > 0 && (t - pair.Slow.Peek().T > _delayWindow || pair.Slow.Count > _o.MaxQueue)) pair.Slow.Dequeue();
                    if (pair.Slow.Count >= _delayMinCount)
                    {
                        // The spread is the gap between the fastest and slowest slow request in
                        // the window; a tight spread means a steady added delay. Example: 5,100 ms
                        // and 5,300 ms give a spread of 200.
                        var min = pair.Slow.Min(x => x.Ms); var max = pair.Slow.Max(x => x.Ms);
                        // 關鍵區分：這條路徑「一向慢」（自身基線）就不是注入確認。必須基線充足且
                        // 基線 median < 上限（沒有基線 → 沒有對照組 → 不判）才報 — 合法的慢查詢路徑
                        // （報表/搜尋/匯出）也會有很多慢請求，只有「平常快、現在一直慢」才是警訊。
                        if (ps != null && ps.Count >= _delayMinBaseline && max - min <= _delaySpread && ps.Median() < _delayBaselineMax)
                        {
                            // Same first-trigger-then-add-one pattern as the other checks, but the
                            // flag lives on the pair, so each path of an IP triggers separately.
                            if (!pair.DelayTriggered) { pair.DelayTriggered = true; Hit(ip, "WEB-DELAY", _delay!, _delay!.Name, t, e, pair.Slow.Count, pair.Slow.Peek().T); }
                            else Hit(ip, "WEB-DELAY", _delay!, _delay!.Name, t, e, 1, null);
                        }
                    }
                }
            }
            // 路徑基線佇列：延遲尖峰（>= min）不納入正常分佈，其餘樣本讓分佈慢慢「滑動」
            if (ps is not null && !isSlow) ps.Add(e.TimeTakenMs);
        }
    }

    // 本來就不會跑後端應用程式的靜態資源（CSS/圖/字型、客戶端 .map）：路徑上的攻擊寫法在 uri-stem 一樣攔得到；
    // 不在清單內的資源（.exe/.jar/.zip/.war 之類）與「帶 query 的靜態資源」仍照常檢查。
    private static readonly HashSet<string> UnusualMethods = new(StringComparer.OrdinalIgnoreCase)
        { "PUT", "DELETE", "PROPFIND", "PROPPATCH", "MKCOL", "COPY", "MOVE", "LOCK", "UNLOCK", "TRACE", "TRACK", "DEBUG", "CONNECT", "SEARCH" };
    /// <summary>
    /// Matched by suffix on the lower-cased stem, so 'app.min.js' counts as static but 'app.js.php'
    /// does not.
    /// </summary>
    private static readonly string[] StaticExtensions = new[] { ".css", ".js", ".png", ".jpg", ".jpeg", ".gif", ".svg", ".ico", ".woff", ".woff2", ".ttf", ".eot", ".map", ".webp", ".bmp" };
    private static bool IsStatic(string stemLower)
    {
        foreach (var ext in StaticExtensions)
            if (stemLower.EndsWith(ext, StringComparison.Ordinal)) return true;
        return false;
    }
    /// <summary>
    /// Any of these characters in the stem makes the URL worth matching even when there is no
    /// query.
    /// </summary>
    private static readonly char[] Special = new[] { '\'', '"', '<', '>', ';', '(', ')', '%', '|', '`', '$', '{', '}', '\\' };

    /// <summary>rule-only 的 web-probe 規則是否命中（stem 已小寫）：前置字串皆空或被 stem 包含，且樣式比對命中。</summary>
    private bool IsProbe(string stemLower)
    {
        foreach (var rule in _probeRules)
        {
            // Prefilters here are compared ordinally against the lower-cased stem, so they match
            // only if written in lower case. A rule with no patterns counts as a hit on the
            // prefilter step alone.
            bool pre = rule.Prefilters.Count == 0;
            foreach (var p in rule.Prefilters)
                if (stemLower.Contains(p, StringComparison.Ordinal)) { pre = true; break; }
            if (!pre) continue;
            // The lower-cased stem is passed to the matcher as both the raw and the normalized
            // text.
            if (rule.Patterns.Count == 0 || AttackRuleMatcher.Match(rule, stemLower, stemLower) == AttackMatchResult.Hit) return true;
        }
        return false;
    }

    // ---------------------------------------------------------------- 結果

    /// <summary>最新跡象快照（跨呼叫不歸零）。嚴重度來自內建規則；多跡象 IP 另有一筆 web-aggregate（A.2.5）。</summary>
    public IReadOnlyList<WebFinding> Findings()
    {
        // Aggregates are rebuilt on every call. Results are sorted by severity rank, highest
        // first, then by earliest FirstUtc.
        RefreshAggregates();
        return _findings.Values.Concat(_aggs.Values).OrderByDescending(f => BuiltinAttackRules.SeverityRank(f.Severity)).ThenBy(f => f.FirstUtc).ToList();
    }

    /// <summary>取出「跡象數比上次取走時多的」跡象（增量轉告用），同時把 ReportedCount 標記為已轉告。</summary>
    public IReadOnlyList<WebFindingChange> TakeChanged()
    {
        RefreshAggregates();
        var changed = new List<WebFindingChange>();
        foreach (var f in _findings.Values.Concat(_aggs.Values))
        {
            // Example: a finding with Count 7 and ReportedCount 4 comes back with Delta 3 and
            // IsNew false, and ReportedCount becomes 7, so an immediate second call skips it.
            if (f.Count > f.ReportedCount)
            {
                changed.Add(new WebFindingChange { Finding = f, Delta = f.Count - f.ReportedCount, IsNew = f.ReportedCount == 0 });
                f.ReportedCount = f.Count;
            }
        }
        return changed.OrderByDescending(c => BuiltinAttackRules.SeverityRank(c.Finding.Severity)).ThenBy(c => c.Finding.FirstUtc).ToList();
    }

    /// <summary>清掉「已轉告且舊」的跡象（排程模式用，免得一直轉告同一筆）；keep = 保留最近多久內的跡象（預設 1 天）。回傳清掉幾筆。</summary>
    public int Prune(DateTime nowUtc, TimeSpan? keep = null)
    {
        // 只清「最後活動時間」夠舊的（IP 隨機來源會帶來大量跡象，舊的可以拿掉，免得記憶體長大）
        var limit = nowUtc - (keep ?? TimeSpan.FromDays(1));
        // Only findings with nothing left to report and LastUtc before nowUtc minus keep are
        // removed, from both the plain findings and the aggregates.
        var n = 0;
        foreach (var dict in new[] { _findings, _aggs })
            foreach (var key in dict.Where(kv => kv.Value.ReportedCount >= kv.Value.Count && kv.Value.LastUtc < limit).Select(kv => kv.Key).ToList())
            { dict.Remove(key); n++; }
        // 安全網：池子過大時把「最舊的、已轉告」的跡象先丟（沒轉告的一定不丟）。
        if (_findings.Count > _o.MaxFindings)
        {
            // The size cap applies to plain findings only. It removes the oldest reported ones, by
            // LastUtc, down to MaxFindings, or fewer if not enough of them are reported.
            foreach (var key in _findings.Where(kv => kv.Value.ReportedCount >= kv.Value.Count)
                         .OrderBy(kv => kv.Value.LastUtc).Take(_findings.Count - _o.MaxFindings).Select(kv => kv.Key).ToList())
            { _findings.Remove(key); n++; }
        }
        return n;
    }

    /// <summary>A.2.5 跨信號聚合：同一 IP 時間窗內出現 ≥ N 種「不同」跡象 → 一筆 web-aggregate（發現者信號保留）。</summary>
    private void RefreshAggregates()
    {
        if (_aggregate is null) return;
        // Only plain findings are grouped, so aggregates never count themselves.
        foreach (var g in _findings.Values.GroupBy(f => f.ClientIp))
        {
            // 時間窗以該 IP 最後一筆跡象為準
            var last = g.Max(f => f.LastUtc);
            // The window ends at the IP's latest finding: with that at time T, findings whose
            // LastUtc is at or after T minus the window are counted.
            var recent = g.Where(f => f.LastUtc >= last - _aggWindow).ToList();
            // Signals are counted by name, so two WEB-SIG findings from different rules count as
            // one signal type.
            var signals = recent.Select(f => f.Signal).Distinct().ToList();
            // threshold < 2 沒有意義（單一跡象不該聚合，否則每個 web-signal 來源再冒一筆重複 web-aggregate） — 強制下限 2
            if (signals.Count < _aggSignals) continue;
            var total = recent.Sum(f => f.Count);
            if (!_aggs.TryGetValue(g.Key, out var agg))
            {
                agg = new WebFinding { SourceKey = _sourceKey, ClientIp = g.Key, Signal = "WEB-AGG", RuleId = _aggregate.Id, Title = _aggregate.Name, Severity = _aggregate.Severity, FirstUtc = recent.Min(f => f.FirstUtc), LastUtc = last };
                _aggs[g.Key] = agg;
            }
            // Max keeps the aggregate count from going down when older findings leave the window
            // or are pruned.
            agg.Count = Math.Max(agg.Count, total);
            if (recent.Min(f => f.FirstUtc) < agg.FirstUtc) agg.FirstUtc = recent.Min(f => f.FirstUtc);
            if (last > agg.LastUtc) agg.LastUtc = last;
            agg.InScanWindow = recent.Any(f => f.InScanWindow);
            // Lists every recent finding title with its count, cut to 200 characters. It replaces
            // the aggregate's single sample on each refresh.
            var body = signals.Count + " 種跡象：" + string.Join("、", recent.Select(f => $"{f.Title}（{f.Count}）"));
            if (body.Length > 200) body = body[..200] + "…";
            agg.LastSample = body;
            agg.Samples.Clear(); agg.Samples.Add(body);
        }
    }

    /// <summary>
    /// Merges one triggered event into the finding for this IP, signal, rule ID and title.
    /// initialCount and windowStart let a first trigger record the whole window at once; later
    /// calls add one.
    /// </summary>
    private void Hit(string ip, string signal, AttackRule rule, string title, DateTime t, W3CEntry e, int initialCount = 1, DateTime? windowStart = null)
    {
        var key = ip + "|" + signal + "|" + rule.Id + "|" + title;
        if (!_findings.TryGetValue(key, out var f))
        {
            // FirstUtc starts at the window start when one is given, otherwise at this entry's
            // time.
            f = new WebFinding { SourceKey = _sourceKey, ClientIp = ip, Signal = signal, RuleId = rule.Id, Title = title, Severity = rule.Severity, FirstUtc = windowStart ?? t, LastUtc = t };
            _findings[key] = f;
            f.Count = initialCount; // 首筆一次加齊：轉告時得到的是「真的發生量」而不是「看見時 1 筆」
        }
        else
        {
            f.Count++;
        }
        // 嚴重度隨規則庫 .melnerio 調整
        f.Severity = rule.Severity;
        // Both ends are widened independently, so an entry with an earlier timestamp that arrives
        // later still moves FirstUtc back.
        if (t > f.LastUtc) f.LastUtc = t;
        if (t < f.FirstUtc) f.FirstUtc = t; // 跡象的起點 = 最早事件
        // Once any event of this finding falls inside a configured scan window, the flag stays
        // set.
        if (!f.InScanWindow && InScanWindow(ip, t)) f.InScanWindow = true;

        // 樣本：先蒐集多個不同的（排重 + 隱碼）；滿了之後只在有新增量時更新「最新代表」
        if (f.Samples.Count < _o.MaxSamples)
        {
            // Until MaxSamples distinct samples exist, new samples are added and LastSample
            // follows every event. After that, LastSample changes only when at most one event is
            // unreported, which holds for the first event after each TakeChanged.
            var sample = Sample(e);
            if (!f.Samples.Contains(sample)) f.Samples.Add(sample);
            f.LastSample = sample;
        }
        else if (f.Count - f.ReportedCount <= 1) f.LastSample = Sample(e);
    }

    private bool InScanWindow(string ip, DateTime tUtc)
    {
        if (_o.ScanWindows.Count == 0) return false;
        // Scan windows are compared in the machine's local time, converted from the entry's UTC
        // time.
        var localTime = tUtc.ToLocalTime();
        foreach (var w in _o.ScanWindows)
        {
            if (localTime < w.StartTime || localTime > w.EndTime) continue;
            var ips = WebLogSetting.SplitList(w.Ips);
            if (ips.Count == 0) return true; // 整個 IP 範圍都視為掃描來源
            foreach (var v in ips)
            {
                if (string.Equals(v, ip, StringComparison.OrdinalIgnoreCase)) return true;
                // CIDR entries are parsed on every check. One that fails to parse is skipped, and
                // the loop moves to the next value.
                if (v.Contains('/') && IPAddress.TryParse(ip, out var addr))
                {
                    try { if (IPNetwork.Parse(v).Contains(addr)) return true; } catch { }
                }
            }
        }
        return false;
    }

    /// <summary>給人讀的單行樣本：METHOD /path → status（敏感 query 值隱碼，防身分證號等寫進報告）。</summary>
    public static string Sample(W3CEntry e)
    {
        // Time-taken appears only when non-negative, with invariant thousands separators; for
        // example 12345 is shown as 12,345 ms.
        var s = $"{e.Method} {MaskUrl(e.FullUrl)} → {e.Status}" + (e.TimeTakenMs >= 0 ? "（" + e.TimeTakenMs.ToString("N0", CultureInfo.InvariantCulture) + " ms）" : "");
        s = DbKeywordSampleSanitizer.Neutralize(s); // 把「看起來就像指令」的攻擊特徵先中和
        // Cut to 200 characters with an ellipsis after masking and neutralizing, so masked values
        // stay masked.
        return s.Length <= 200 ? s : s[..200] + "…";
    }

    private static readonly HashSet<string> SensitiveParams = new(StringComparer.OrdinalIgnoreCase)
        { "password", "passwd", "pwd", "pass", "token", "access_token", "key", "apikey", "api_key", "secret", "session", "sessionid", "sid", "code", "otp", "auth" };
    /// <summary>
    /// Matches a whole word made of a letter, then 1 or 2, then eight digits. The 50 ms timeout
    /// bounds the matching time.
    /// </summary>
    private static readonly Regex TwId = new(@"\b[A-Za-z][12]\d{8}\b", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));

    /// <summary>把敏感 query 值（參數名命中）與像身分證號的片段（保留前 2 字元，其餘以 * 取代）隱碼 — 報告要能貼給窗口。</summary>
    public static string MaskUrl(string url)
    {
        // Only the query part is split on '&'; the part before '?' is copied unchanged. Parameter
        // names are URL-decoded, trimmed and lower-cased for the lookup, but the original name is
        // written back.
        var q = url.IndexOf('?');
        var s = url;
        if (q >= 0)
        {
            // Copies the path plus the '?' into the builder before the parameters are appended.
            var sb = new System.Text.StringBuilder(url, 0, q + 1, url.Length);
            var parts = url[(q + 1)..].Split('&');
            for (var i = 0; i < parts.Length; i++)
            {
                if (i > 0) sb.Append('&');
                var eq = parts[i].IndexOf('=');
                var name = eq >= 0 ? parts[i][..eq] : parts[i];
                string lower;
                // A name whose decoding throws falls back to plain lower-casing.
                try { lower = Uri.UnescapeDataString(name.Replace('+', ' ')).Trim().ToLowerInvariant(); }
                catch { lower = name.ToLowerInvariant(); }
                // Example: '?user=a&pwd=123&x' becomes '?user=a&pwd=***&x'. A parameter without
                // '=' is kept as it is, even when its name is sensitive.
                if (eq >= 0 && SensitiveParams.Contains(lower)) sb.Append(name).Append("=***");
                else sb.Append(parts[i]);
            }
            s = sb.ToString();
        }
        // Runs over the whole string, path included. A 10-character match keeps its first two
        // characters and has the other eight replaced by asterisks; on a timeout the string is
        // returned without this step.
        try { s = TwId.Replace(s, m => m.Value[..2] + new string('*', m.Value.Length - 2)); } catch (RegexMatchTimeoutException) { }
        return s;
    }

    // ---------------------------------------------------------------- IP 白名單（A.2.3.1）

    private readonly List<IPNetwork> _whiteNets = new();
    private readonly HashSet<string> _whiteIps = new(StringComparer.OrdinalIgnoreCase);

    private bool IsWhitelisted(string ip)
    {
        // Returns early when no whitelist is configured. Exact IP strings are checked before
        // networks, and the network check needs the IP to parse.
        if (_whiteIps.Count == 0 && _whiteNets.Count == 0) return false;
        if (_whiteIps.Contains(ip)) return true;
        if (_whiteNets.Count > 0 && IPAddress.TryParse(ip, out var addr))
            foreach (var n in _whiteNets) if (n.Contains(addr)) return true;
        return false;
    }

    // ---------------------------------------------------------------- 狀態（有上限）

    private sealed class IpState
    {
        public DateTime LastSeen;
        public bool ScanTriggered, ProbeTriggered, ErrTriggered, MethodTriggered; // 累積式探測只以整窗數量宣告一次，之後逐筆累加
        /// <summary>
        /// Holds the time and stem of each 404 in the scan window; NotFoundPaths must be updated
        /// with every enqueue and dequeue.
        /// </summary>
        public readonly Queue<(DateTime T, string Path)> NotFound = new();
        public readonly Dictionary<string, int> NotFoundPaths = new(StringComparer.Ordinal);
        public readonly Queue<DateTime> Errors = new();
        public readonly Queue<DateTime> Methods = new();
        public readonly Dictionary<string, DateTime> Probes = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Per IP-and-path state: POST times for the brute check and (time, ms) pairs of slow requests
    /// for the delay check.
    /// </summary>
    private sealed class PairState
    {
        public DateTime LastSeen;
        public bool BruteTriggered, DelayTriggered;
        public readonly Queue<DateTime> Posts = new();
        public readonly Queue<(DateTime T, int Ms)> Slow = new();
    }

    /// <summary>
    /// Fixed-size ring of recent latencies for one path that were not slow, sized by
    /// BaselineSamples.
    /// </summary>
    private sealed class PathStats
    {
        public DateTime LastSeen;
        public readonly int[] Ring;
        public int Count, Next;
        public PathStats(int n) => Ring = new int[n];
        /// <summary>
        /// Overwrites the oldest slot once the ring is full; Count stops at the ring length.
        /// </summary>
        public void Add(int v) { Ring[Next] = v; Next = (Next + 1) % Ring.Length; if (Count < Ring.Length) Count++; }
        /// <summary>
        /// Takes the first Count slots, which before the ring fills are exactly the samples added.
        /// For an even count it returns the upper middle: 100, 200, 300, 400 give 300.
        /// </summary>
        public int Median() { if (Count == 0) return 0; var a = Ring.Take(Count).ToArray(); Array.Sort(a); return a[Count / 2]; }
    }

    private sealed class AgentRule { public AttackRule Rule = null!; public string[] Tokens = Array.Empty<string>(); }

    private readonly Dictionary<string, IpState> _ips = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PairState> _pairs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PathStats> _paths = new(StringComparer.Ordinal); // path → 該路徑的滾動延遲分布（時間盲注基線對照）
    private readonly Dictionary<string, WebFinding> _findings = new(StringComparer.Ordinal);
    private readonly Dictionary<string, WebFinding> _aggs = new(StringComparer.Ordinal);  // IP → web-aggregate（A.2.5）
    private readonly Dictionary<string, long> _ipCounts = new(StringComparer.Ordinal);    // 各看過的來源 IP 的請求數（Top IP 監控比率，有 MaxTrackedIps 上限）

    /// <summary>
    /// Removes the least recently seen tenth of the entries, at least one; for example, at 5,000
    /// entries the 500 oldest go. The whole dictionary is sorted each time a cap is reached.
    /// </summary>
    private static void Evict<T>(Dictionary<string, T> d, Func<T, DateTime> lastSeen)
    {
        var n = Math.Max(1, d.Count / 10);
        foreach (var key in d.OrderBy(kv => lastSeen(kv.Value)).Take(n).Select(kv => kv.Key).ToList()) d.Remove(key);
    }

    private IpState GetIp(string ip, DateTime t)
    {
        if (!_ips.TryGetValue(ip, out var s))
        {
            // Eviction runs only when a new IP is about to be added at the cap; known IPs just
            // refresh LastSeen.
            if (_ips.Count >= _o.MaxTrackedIps) Evict(_ips, x => x.LastSeen);
            _ips[ip] = s = new IpState();
        }
        s.LastSeen = t;
        return s;
    }

    private PairState GetPair(string key, DateTime t)
    {
        if (!_pairs.TryGetValue(key, out var s))
        {
            // Pairs share the MaxTrackedIps cap instead of having a cap of their own.
            if (_pairs.Count >= _o.MaxTrackedIps) Evict(_pairs, x => x.LastSeen);
            _pairs[key] = s = new PairState();
        }
        s.LastSeen = t;
        return s;
    }

    private PathStats GetPath(string path, DateTime t)
    {
        if (!_paths.TryGetValue(path, out var s))
        {
            if (_paths.Count >= _o.MaxTrackedPaths) Evict(_paths, x => x.LastSeen);
            // New paths start with an empty ring, so the delay check stays silent until
            // minBaselineSamples fast requests have been recorded.
            _paths[path] = s = new PathStats(_o.BaselineSamples);
        }
        s.LastSeen = t;
        return s;
    }
}
