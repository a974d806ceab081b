/*
 * Defines one detection rule as an object of init-only settings, and matches a single value
 * against it. A rule compiles its Patterns the first time Compiled is read, in list order, using
 * case-insensitive, culture-invariant options and the shared MatchTimeout. Match first tests the
 * truncated raw value. Unless the rule is MatchRaw, it then tests the normalized text. A pattern
 * that times out counts as no match, but it is recorded so the caller can tell TimedOut apart from
 * None.
 */
using System.Text.RegularExpressions;

namespace EvnoRio.DbKeyword
{
    /// <summary>單條攻擊特徵規則（內建規則與規則包規則同型別）。
    /// Patterns 以不分大小寫、文化不變的 Regex 比對，並有比對逾時。</summary>
    public sealed class AttackRule
    {
        public string Id { get; init; } = "";
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public string Severity { get; init; } = "中";
        public IReadOnlyList<string> Prefilters { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> Patterns { get; init; } = Array.Empty<string>();
        /// <summary>規則預設是否啟用。</summary>
        public bool DefaultEnabled { get; init; } = false;
        /// <summary>true＝只比「值本身」（不跑 AttackTextNormalizer 正規化後再比對），
        /// 保護依賴位置精度的特徵不為正規化所破壞。</summary>
        public bool MatchRaw { get; init; }
        public string Description { get; init; } = "";
        /// <summary>AttackRuleSet.SourceBuiltin 或 AttackRuleSet.SourceRulePack。</summary>
        public string Source { get; init; } = AttackRuleSet.SourceBuiltin;
        /// <summary>修改或加入此規則的更新檔版本；未經更新檔修改的內建規則為 null。</summary>
        public string? SourceVersion { get; init; }
        public IReadOnlyList<string> Cves { get; init; } = Array.Empty<string>();
        public string Domain { get; init; } = "db-content";
        public IReadOnlyDictionary<string, double> Parameters { get; init; } = new Dictionary<string, double>();

        public string DisplayName => Id + " " + Name;

        /// <summary>規則 pattern 依序編譯並快取。</summary>
        private Regex[]? _compiled;
        /// <summary>
        /// The ??= caches the array on first read, so each pattern is compiled once per rule
        /// object. An invalid pattern throws here, on first use, and the exception leaves Match
        /// rather than being reported as None.
        /// </summary>
        internal Regex[] Compiled => _compiled ??=
            Patterns.Select(p => new Regex(p, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, AttackRuleMatcher.MatchTimeout)).ToArray();

    }

    /// <summary>單條規則對單一值的比對，帶匹配逾時。</summary>
    public static class AttackRuleMatcher
    {
        /// <summary>
        /// This limit applies to each pattern separately. A rule with 3 patterns that is checked on
        /// both raw and normalized text can spend up to 6 × 100 ms before Match returns.
        /// </summary>
        public static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(100);

        /// <summary>以規則的各 pattern 比對截斷至 AttackTextNormalizer.MaxLength 的原值，
        /// 未命中且非 MatchRaw 時再比對正規化值（與原值相同則略過）。
        /// rule == null 或 raw 為 null/空字串時回傳 None；
        /// normalized 為呼叫端已算好的正規化值，省略則於內部正規化。
        /// 無命中但有 pattern 逾時時回傳 TimedOut。</summary>
        public static AttackMatchResult Match(AttackRule? rule, string? raw, string? normalized = null)
        {
            if (rule == null || string.IsNullOrEmpty(raw)) return AttackMatchResult.None;
            var value = AttackTextNormalizer.Truncate(raw);
            bool timedOut = false;
            // The raw value is tested first, so a hit on it never pays for normalization.
            if (AnyMatch(rule, value, ref timedOut)) return AttackMatchResult.Hit;
            if (!rule.MatchRaw)
            {
                // A caller checking many rules against one value can normalize once and pass the
                // result in, instead of normalizing per rule.
                var norm = normalized ?? AttackTextNormalizer.Normalize(value);   // 對正規化後文字再比
                // If normalization changes nothing (for example plain "abc"), the second pass
                // would repeat the same checks, so it is skipped.
                if (norm != value && AnyMatch(rule, norm, ref timedOut)) return AttackMatchResult.Hit;
            }
            // TimedOut is returned only when nothing hit on either pass; a hit on a later pattern
            // wins over an earlier timeout.
            return timedOut ? AttackMatchResult.TimedOut : AttackMatchResult.None;
        }

        /// <summary>比對各 pattern 與值；比對逾時記旗標並於該 pattern 視為無命中、繼續。</summary>
        private static bool AnyMatch(AttackRule rule, string value, ref bool timedOut)
        {
            foreach (var re in rule.Compiled)
            {
                try
                {
                    if (re.IsMatch(value)) return true;
                }
                catch (RegexMatchTimeoutException)
                {
                    // A timeout does not stop the loop, so the remaining patterns can still hit.
                    timedOut = true;
                }
            }
            return false;
        }

    }
}
