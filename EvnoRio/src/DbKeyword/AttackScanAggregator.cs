/*
 * Turns one scan's per-rule Attack hits into extra summary entries, one for each column that many
 * kinds of attack hit. Hits are grouped by server, database, table and column, compared after
 * lowercasing. Earlier summary rows are filtered out of the input, so feeding output back in does
 * not count them as hits.
 */
using EvnoRio.Repositories;

namespace EvnoRio.DbKeyword
{
    /// <summary>單次 Attack 模式掃描的彙總判斷：同一欄位的攻擊命中達門檻（種數 ≥ <see cref="GroupThreshold"/> 或
    /// 跨種命中加總 ≥ <see cref="HitThreshold"/>）時產生一筆彙總列。門檻為內建常數。</summary>
    public static class AttackScanAggregator
    {
        /// <summary>判定聯合攻擊的「相異種數」門檻。</summary>
        public const int GroupThreshold = 3;

        /// <summary>判定聯合攻擊的「跨種命中加總」門檻。</summary>
        public const int HitThreshold = 20;

        private const string AggregateRuleName = "MELNERIO-0000-0000 疑似自動化弱點掃描";

        /// <summary>由本次掃描命中判斷是否產生聯合攻擊彙總列（CreateDate 以呼叫端傳入的 now 表示）。</summary>
        public static List<DbKeywordLogEntry> Evaluate(IEnumerable<DbKeywordLogEntry> hits, DateTime now)
        {
            var result = new List<DbKeywordLogEntry>();
            foreach (var g in (hits ?? Enumerable.Empty<DbKeywordLogEntry>())
                .Where(h => string.Equals(h.Category, "Attack", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(h.RuleName, AggregateRuleName, StringComparison.OrdinalIgnoreCase))
                .GroupBy(h => (
                    Server: (h.TargetServer ?? "").ToLowerInvariant(),
                    Db: (h.TargetDatabase ?? "").ToLowerInvariant(),
                    Table: (h.TableName ?? "").ToLowerInvariant(),
                    Column: (h.ColumnName ?? "").ToLowerInvariant())))
            {
                var list = g.ToList();
                int distinctRules = list.Select(h => h.RuleName)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count();
                int total = list.Sum(h => h.HitCount);
                // A group qualifies on either threshold. For example, 2 rules with 15 + 6 = 21
                // hits qualifies by total, 3 rules with 1 hit each qualifies by count, and 2 rules
                // with 19 hits does not.
                if (distinctRules < GroupThreshold && total < HitThreshold) continue;

                // The summary copies the target names, in their original casing, from the group's
                // first hit. The listed names are sorted by severity, highest first; a rule name
                // that FindByRuleName does not find passes a null severity to SeverityRank.
                var first = list[0];
                // 命中列表依規則嚴重度降冪排序；同嚴重度以名稱排序。
                var names = list
                    .OrderByDescending(h => BuiltinAttackRules.SeverityRank(BuiltinAttackRules.FindByRuleName(h.RuleName)?.Severity))
                    .ThenBy(h => h.RuleName)
                    .Select(h => $"{h.RuleName}（{h.HitCount}）");
                // The Sample reads like "3 種攻擊特徵：A（5）、B（2）、C（1）" and is cut to 200 characters
                // after joining. IsSampledScan is set if any of its hits came from a sampled scan.
                result.Add(new DbKeywordLogEntry
                {
                    TargetServer = first.TargetServer,
                    TargetDatabase = first.TargetDatabase,
                    TableName = first.TableName,
                    ColumnName = first.ColumnName,
                    RuleName = AggregateRuleName,
                    RuleType = "Builtin",
                    Category = "Attack",
                    HitCount = total,
                    Sample = Truncate($"{distinctRules} 種攻擊特徵：" + string.Join("、", names), 200),
                    IsSampledScan = list.Any(h => h.IsSampledScan),
                    CreateDate = now
                });
            }
            return result;
        }

        private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];
    }
}
