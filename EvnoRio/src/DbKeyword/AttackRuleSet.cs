/*
 * Holds the active rule list and builds new lists by applying a rule pack's add, update and retire
 * entries over a base list. Merge handles db-content entries and MergeWeb handles domains accepted
 * by RulePackValidator.IsWebDomain. Both copy the base list, walk the pack in order, find the
 * target rule by case-insensitive Id, and put in a fresh AttackRule rather than changing the
 * existing one. Later entries see the effects of earlier ones, so an add followed by an update of
 * the same Id applies both. Publishing is a reference swap through SetCurrent.
 */
using EvnoRio.WebLog;
using MELNERIO.Security.RulePack;

namespace EvnoRio.DbKeyword
{
    /// <summary>作用中攻擊特徵集合（靜態快取）：初始為內建規則，透過 SetCurrent 換入，經 Current 取用。</summary>
    public static class AttackRuleSet
    {
        /// <summary>攻擊特徵集合；初始為內建規則，傳入 null 時退回內建規則。</summary>
        private static volatile IReadOnlyList<AttackRule> _current = BuiltinAttackRules.All;
        /// <summary>
        /// Each read can return a different list if SetCurrent ran in between, so a scan that reads
        /// it once works against one consistent set.
        /// </summary>
        public static IReadOnlyList<AttackRule> Current => _current;
        /// <summary>
        /// A null argument falls back to the built-ins, so Current never returns null.
        /// </summary>
        public static void SetCurrent(IReadOnlyList<AttackRule> rules) => _current = rules ?? BuiltinAttackRules.All;

        /// <summary>內建規則與規則包的來源標記。</summary>
        public const string SourceBuiltin = "Builtin";
        public const string SourceRulePack = "RulePack";

        /// <summary>內建規則＋規則包做增量修改（依 Id 配對，Action=add/update/retire；
        /// 規則的 domain 須為 db-content，未知 action 或非 db-content 一律略過）。</summary>
        public static IReadOnlyList<AttackRule> Merge(
            IReadOnlyList<AttackRule>? builtins, IEnumerable<RulePackRule> packRules, string packVersion)
        {
            // Works on a copy, so the base list passed in is left unchanged.
            var list = (builtins ?? BuiltinAttackRules.All).ToList();
            foreach (var pr in packRules ?? Enumerable.Empty<RulePackRule>())
            {
                // Entries whose domain is not db-content, including web domains that share MELNERIO-*
                // ids, are skipped here so they cannot alter or retire a database rule.
                if (pr == null || !string.Equals(pr.Domain?.Trim(), "db-content", StringComparison.OrdinalIgnoreCase))
                    continue;
                var id = (pr.Id ?? "").Trim();
                if (id.Length == 0)
                    continue;
                // Ids match case-insensitively, so "melnerio-1" in a pack refers to the built-in
                // "MELNERIO-1".
                int idx = list.FindIndex(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
                // The action is trimmed and lowercased, so " Update " counts as update. Any other
                // value matches no case and leaves the list as it was.
                switch ((pr.Action ?? "").Trim().ToLowerInvariant())
                {
                    case "add":
                        // An add whose Id already exists replaces that rule entirely. Fields the
                        // pack omits get add defaults (enabled, severity 中), not the old values,
                        // and Domain and Parameters take the AttackRule defaults.
                        var added = new AttackRule
                        {
                            Id = id, Code = id,
                            Name = (pr.Name ?? id).Trim(),
                            Severity = string.IsNullOrWhiteSpace(pr.Severity) ? "中" : pr.Severity.Trim(),
                            DefaultEnabled = pr.DefaultEnabled ?? true,
                            Prefilters = pr.Prefilter?.ToList() ?? new List<string>(),
                            Patterns = pr.Patterns?.ToList() ?? new List<string>(),
                            MatchRaw = pr.MatchRaw == true,
                            Description = pr.Description ?? "",
                            Source = SourceRulePack,
                            SourceVersion = packVersion,
                            Cves = pr.Cve?.ToList() ?? new List<string>()
                        };
                        if (idx >= 0) list[idx] = added; else list.Add(added);
                        break;
                    // An update of an Id that is not in the list is ignored.
                    case "update":
                        if (idx < 0)
                            break;
                        var cur = list[idx];
                        // A null pack field keeps the current value, but a supplied empty list
                        // replaces it; for example Patterns = [] leaves the rule with nothing to
                        // match. Source is kept, so an edited built-in stays Builtin but gains
                        // SourceVersion, which SourceText shows as modified. The new object starts
                        // with no compiled cache.
                        list[idx] = new AttackRule
                        {
                            Id = cur.Id,
                            Code = cur.Code,
                            Name = string.IsNullOrWhiteSpace(pr.Name) ? cur.Name : pr.Name.Trim(),
                            Severity = string.IsNullOrWhiteSpace(pr.Severity) ? cur.Severity : pr.Severity.Trim(),
                            DefaultEnabled = pr.DefaultEnabled ?? cur.DefaultEnabled,
                            Prefilters = pr.Prefilter?.ToList() ?? cur.Prefilters,
                            Patterns = pr.Patterns?.ToList() ?? cur.Patterns,
                            MatchRaw = pr.MatchRaw ?? cur.MatchRaw,
                            Description = pr.Description ?? cur.Description,
                            Source = cur.Source,
                            SourceVersion = packVersion,
                            Cves = pr.Cve?.ToList() ?? cur.Cves
                        };
                        break;
                    case "retire":
                        // Retiring an unknown Id does nothing.
                        if (idx >= 0) list.RemoveAt(idx);
                        break;
                }
            }
            return list;
        }

        /// <summary>Web 日誌特徵的增量修改（預設以內建 Web 規則為底）。DB 內容與 Web 日誌共用 MELNERIO-* 編號，
        /// 因此 update 與 retire 只作用於 Domain 相同的同 Id 規則；web-behavior 規則不可新增，
        /// update 時只調整既有參數（須為有限正數）；MELNERIO-0000-0206 不可 retire，被 retire 的規則加入 retired。</summary>
        public static IReadOnlyList<AttackRule> MergeWeb(
            IReadOnlyList<AttackRule>? builtins, IEnumerable<RulePackRule> packRules, string packVersion,
            ICollection<AttackRule>? retired = null)
        {
            var list = (builtins ?? BuiltinWebRules.All).ToList();
            foreach (var pr in packRules ?? Enumerable.Empty<RulePackRule>())
            {
                // The domain is lowercased before validation; that lowercased value is the one
                // stored on added rules and compared below.
                var domain = pr?.Domain?.Trim().ToLowerInvariant() ?? "";
                if (pr == null || !RulePackValidator.IsWebDomain(domain))
                    continue;
                var id = (pr.Id ?? "").Trim();
                if (id.Length == 0)
                    continue;
                int idx = list.FindIndex(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
                // Update and retire act only when the rule with that Id has the same Domain as the
                // entry; add does not check this and replaces a same-Id rule of any domain.
                bool accepted = idx >= 0 && string.Equals(list[idx].Domain, domain, StringComparison.OrdinalIgnoreCase);
                switch ((pr.Action ?? "").Trim().ToLowerInvariant())
                {
                    case "add":
                        if (domain == "web-behavior")
                            break;
                        // web-agent rules are built with no patterns, only lowercased prefilter
                        // tokens.
                        var added = new AttackRule
                        {
                            Id = id, Code = id,
                            Name = (pr.Name ?? id).Trim(),
                            Severity = string.IsNullOrWhiteSpace(pr.Severity) ? "中" : pr.Severity.Trim(),
                            DefaultEnabled = pr.DefaultEnabled ?? true,
                            Domain = domain,
                            Prefilters = WebTokens(pr.Prefilter),
                            Patterns = domain == "web-agent"
                                ? Array.Empty<string>()
                                : pr.Patterns?.ToList() ?? new List<string>(),
                            MatchRaw = pr.MatchRaw == true,
                            Description = pr.Description ?? "",
                            Source = SourceRulePack,
                            SourceVersion = packVersion,
                            Cves = pr.Cve?.ToList() ?? new List<string>()
                        };
                        if (idx >= 0) list[idx] = added; else list.Add(added);
                        break;
                    case "update":
                        if (!accepted)
                            break;
                        var cur = list[idx];
                        bool behavior = domain == "web-behavior";
                        // Parameters are copied into a case-insensitive dictionary, so pack keys
                        // match in any case. Only keys that already exist are changed; values such
                        // as 0, -1, NaN or Infinity are rejected and the old value stays.
                        var parameters = cur.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                        if (behavior && pr.Parameters != null)
                        {
                            foreach (var parameter in pr.Parameters)
                            {
                                if (parameters.ContainsKey(parameter.Key) &&
                                    double.IsFinite(parameter.Value) && parameter.Value > 0)
                                    parameters[parameter.Key] = parameter.Value;
                            }
                        }
                        // For web-behavior rules, Prefilters, Patterns and MatchRaw always stay as
                        // they were; only the metadata and Parameters change. For web-agent rules
                        // the pack's Patterns are ignored.
                        list[idx] = new AttackRule
                        {
                            Id = cur.Id,
                            Code = cur.Code,
                            Name = string.IsNullOrWhiteSpace(pr.Name) ? cur.Name : pr.Name.Trim(),
                            Severity = string.IsNullOrWhiteSpace(pr.Severity) ? cur.Severity : pr.Severity.Trim(),
                            DefaultEnabled = pr.DefaultEnabled ?? cur.DefaultEnabled,
                            Domain = cur.Domain,
                            Prefilters = behavior || pr.Prefilter == null
                                ? cur.Prefilters
                                : WebTokens(pr.Prefilter),
                            Patterns = !behavior && domain != "web-agent" && pr.Patterns != null
                                ? pr.Patterns.ToList()
                                : cur.Patterns,
                            MatchRaw = behavior ? cur.MatchRaw : pr.MatchRaw ?? cur.MatchRaw,
                            Description = pr.Description ?? cur.Description,
                            Source = cur.Source,
                            SourceVersion = packVersion,
                            Cves = pr.Cve?.ToList() ?? cur.Cves,
                            Parameters = parameters
                        };
                        break;
                    case "retire":
                        // MELNERIO-0000-0206 is never removed, whatever the pack says.
                        if (accepted && !string.Equals(list[idx].Id, "MELNERIO-0000-0206", StringComparison.OrdinalIgnoreCase))
                        {
                            // The removed rule is reported to the caller before it leaves the
                            // list.
                            retired?.Add(list[idx]);
                            list.RemoveAt(idx);
                        }
                        break;
                }
            }
            return list;
        }

        /// <summary>
        /// Drops blank tokens, trims and lowercases the rest, then removes duplicates after
        /// lowering; for example [" Foo", "foo", ""] becomes ["foo"].
        /// </summary>
        private static IReadOnlyList<string> WebTokens(IEnumerable<string>? tokens)
        {
            return (tokens ?? Enumerable.Empty<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim().ToLowerInvariant())
                .Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>特徵來源的顯示文字（內建顯示「內建」並附修改它的更新檔版本，規則包顯示更新檔版本）。</summary>
        public static string SourceText(AttackRule r)
        {
            // A rule-pack rule with a null SourceVersion yields "更新檔 " followed by nothing.
            if (r.Source == SourceRulePack)
                return $"更新檔 {r.SourceVersion}";
            return string.IsNullOrEmpty(r.SourceVersion) ? "內建" : $"內建（更新檔 {r.SourceVersion} 修改）";
        }
    }
}
