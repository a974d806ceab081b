/*
 * Compares the findings still open from the last database keyword scan with this scan's hits and
 * sorts them into new, increased, reminder, resolved and unchanged groups, updating the finding
 * objects in place. Findings are matched by a SHA-256 key over the normalized server, database,
 * table, column and rule. Compare runs first, and BuildSubject and BuildBody then turn its result
 * into an HTML mail subject and body ordered by SeverityOrder, with scan-suspect items summarised
 * separately. The caller persists ToSave and sends the mail. A finding becomes Resolved only when
 * its table was fully scanned and its rule was active this round.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using EvnoRio.Repositories;

namespace EvnoRio.DbKeyword;

/// <summary>
/// 資料庫關鍵字檢查「發現事項」的追蹤與清除通知（純邏輯、無 IO、方便測試）。
/// 用法：每次完整掃描後，以「先前仍開啟的發現事項」比對「本次命中」，
/// 回傳要新增 / 要通知的清單與要存回的事項，由呼叫端自行持久化與寄信。
/// </summary>
public static class DbKeywordFindingTracker
{
    /// <summary>
    /// Compare gives new findings the Open status and cleared ones Resolved, and the next-reminder
    /// calculation counts only Open findings.
    /// </summary>
    public const string StatusOpen = "Open";
    public const string StatusResolved = "Resolved";
    /// <summary>已清除的發現事項保留天數。</summary>
    public const int ResolvedRetentionDays = 90;
    /// <summary>攻擊特徵命中筆數顯示上限：達此值時以「≥」表示。</summary>
    public const int AttackCountCap = 500;

    /// <summary>
    /// Shared by key building and hit matching: null becomes empty, outer whitespace is dropped and
    /// text is lowercased invariantly, so " DB1 " and "db1" give the same key.
    /// </summary>
    private static string Norm(string? s) => (s ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// 資料表識別鍵（伺服器／資料庫／資料表，不含欄位與規則）。
    /// 用於避免「本輪對某主機／某個資料庫連線失敗或提早終止」時，
    /// 把該主機底下「上次有發現、本輪因為沒掃到而消失」的資料表誤判為已清除。
    /// </summary>
    public static string TableKey(string? server, string? database, string? table) =>
        $"{Norm(server)}|{Norm(database)}|{Norm(table)}";

    /// <summary>發現事項穩定鍵（SHA256 hex）：主機＋資料庫＋資料表＋欄位＋規則名稱。</summary>
    public static string MakeKey(string? server, string? database, string? table, string? column, string? rule)
    {
        // Joining with U+001F keeps field boundaries unambiguous: ("ab","c") and ("a","bc")
        // produce different raw strings and therefore different keys.
        var raw = string.Join("\u001f", Norm(server), Norm(database), Norm(table), Norm(column), Norm(rule));
        // Hashes the UTF-8 bytes into 64 lowercase hex characters, which Compare matches ordinally
        // against the stored FindingKey.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    /// <summary>類別為「個資」（無大小寫差異）。</summary>
    public static bool IsPii(string? category) =>
        string.Equals(category?.Trim(), "PII", StringComparison.OrdinalIgnoreCase);

    /// <summary>類別為「攻擊特徵」（無大小寫差異）。</summary>
    public static bool IsAttack(string? category) =>
        string.Equals(category?.Trim(), "Attack", StringComparison.OrdinalIgnoreCase);

    /// <summary>紀錄筆數的顯示文字：攻擊特徵命中達上限（<see cref="AttackCountCap"/>）時加上「≥」；個資、竄改不受影響。</summary>
    public static string HitCountText(string? category, int count) =>
        IsAttack(category) && count >= AttackCountCap ? $"≥{count:N0}" : $"{count:N0}";

    /// <summary>是否為「疑似自動化弱點掃描」的彙整項目（合成規則而非實際比對規則）。</summary>
    public static bool IsScanSuspect(DbKeywordFinding f) =>
        f is not null
        && string.Equals(f.RuleName?.Trim(), "MELNERIO-0000-0000 疑似自動化弱點掃描", StringComparison.OrdinalIgnoreCase);

    /// <summary>排序用嚴重度：疑似掃描項目為 4；攻擊特徵依規則名稱解析嚴重度；其餘為 0。</summary>
    public static int SeverityOrder(DbKeywordFinding f)
    {
        // The scan-suspect aggregate gets a fixed rank of 4. PII and tampering get 0, so they sort
        // last under the descending order in AppendSection.
        if (IsScanSuspect(f)) return 4;
        if (!IsAttack(f.Category)) return 0;

        // If the rule name matches no built-in rule, rule is null and a null severity is passed to
        // SeverityRank.
        var rule = BuiltinAttackRules.FindByRuleName(f.RuleName);
        return BuiltinAttackRules.SeverityRank(rule?.Severity);
    }

    /// <summary>「疑似自動化弱點掃描」的變化項目（新增與數量增加兩類）。</summary>
    public static List<DbKeywordFindingChange> ScanSuspectChanges(DbKeywordFindingCompareResult r) =>
        r.NewItems.Concat(r.IncreasedItems).Where(c => IsScanSuspect(c.Finding)).ToList();

    /// <summary>產生「疑似自動化弱點掃描」檢查結果事件的內容（單筆，最多 <see cref="AttackCountCap"/> 字元）。</summary>
    public static string BuildScanSuspectEventContent(DbKeywordFindingChange c)
    {
        var f = c.Finding;
        // Compare sets PreviousHitCount to 0 only for new items, so a positive value means the
        // change came from IncreasedItems.
        var prev = c.PreviousHitCount > 0 ? "數量增加（上次 " + HitCountText(f.Category, c.PreviousHitCount) + " 筆）" : "新發現";

        var content =
            $"【疑似自動化弱點掃描】資料庫 {f.TargetServer}/{f.TargetDatabase}，資料表 {f.TableName}，欄位 {f.ColumnName}，" +
            $"攻擊特徵合計 {HitCountText(f.Category, c.CurrentHitCount)} 筆，{prev}";
        // Neutralizing runs before truncation, so the length limit applies to the neutralized
        // text.
        content = DbKeywordSampleSanitizer.Neutralize(content);

        // AttackCountCap (500) doubles as the character limit here; a 620-character text keeps
        // only its first 500 characters.
        return content.Length <= AttackCountCap ? content : content[..AttackCountCap];
    }

    /// <summary>產生執行摘要訊息（預設上限 1,000 字元）。<paramref name="rulePackVersion"/> 傳入規則更新檔版本號（未安裝時省略）。</summary>
    public static string BuildRunMessage(IEnumerable<string> errors, int attackRuleCount,
        int maxLength = 1000, string? rulePackVersion = null)
    {
        // The rule-pack suffix is added only when a version string is given.
        var rpSuffix = string.IsNullOrEmpty(rulePackVersion) ? "" : $"＋規則更新檔 {rulePackVersion}";
        var summary = attackRuleCount > 0
            ? $"內建攻擊特徵 v2.2.0{rpSuffix} 啟用 {attackRuleCount} 組"
            : "內建攻擊特徵未啟用";
        const int maxErrors = 5;

        // Null errors count as none, and only the first five are joined with a full-width
        // semicolon.
        var taken = (errors ?? []).Take(maxErrors);
        var errorText = string.Join("；", taken);
        if (errorText.Length == 0) return summary;         // 無錯誤：只回摘要本身
        
        // Example: with maxLength 1000 and a 30-character summary, errors may take 969 characters,
        // and the separator brings the total to exactly 1000.
        var reserved = maxLength - summary.Length - 1; // 分隔用「；」佔 1 字元
        // When the summary alone fills the limit, all errors are dropped and the summary itself is
        // cut to maxLength.
        if (reserved <= 0) return summary.Length <= maxLength ? summary : summary[..maxLength];

        if (errorText.Length > reserved) errorText = errorText[..reserved]; // 錯誤段局部截短

        // Errors come first, so truncation never reaches the summary.
        return errorText + "；" + summary; // 摘要一律完整保留
    }

    /// <summary>
    /// 比對本次命中與先前資料，產生新增、數量增加、已清除與提醒清單。
    /// </summary>
    /// <param name="previousOpen">上次仍開啟的發現事項（<see cref="DbKeywordFinding.FindingKey"/> 唯一）。</param>
    /// <param name="currentHits">本次命中。</param>
    /// <param name="fullyScannedTableKeys">
    /// 本輪已「完整掃描」的資料表識別鍵集合（<see cref="TableKey"/> 產生）。
    /// 只有完整掃描過的資料表，才允許把「底下尚未清除的發現事項」判為已清除。
    /// 傳 <c>null</c> 時不判定任何清除。
    /// </param>
    /// <param name="activeRuleNames">
    /// 本輪實際參與比對的規則名稱集合。
    /// 發現事項的規則不在集合中，代表該規則本輪沒有用來比對，視為「比不出來」而非「沒有命中」，不判為已清除。
    /// 傳 <c>null</c> 時不判定任何清除。
    /// </param>
    /// <param name="now">目前時間。</param>
    /// <param name="reminderDays">未變化提醒間隔天數；0 代表不再彙整提醒。</param>
    public static DbKeywordFindingCompareResult Compare(
        IEnumerable<DbKeywordFinding> previousOpen,
        IEnumerable<DbKeywordLogEntry> currentHits,
        ISet<string>? fullyScannedTableKeys,
        ISet<string>? activeRuleNames,
        DateTime now, int reminderDays)
    {
        // Compare mutates the DbKeywordFinding objects passed in previousOpen (LastSeen,
        // LastHitCount, Category, LastNotified, Status and ResolvedAt), and those same objects are
        // returned in the result lists.
        var result = new DbKeywordFindingCompareResult();

        var prev = new Dictionary<string, DbKeywordFinding>(StringComparer.Ordinal);
        // Findings without a key are skipped; if two share a key, the later one wins.
        foreach (var f in previousOpen ?? [])
            if (!string.IsNullOrEmpty(f.FindingKey)) prev[f.FindingKey] = f;

        // 同一鍵的多筆命中取 HitCount 最大者；只要有一筆為完整比對即視為非抽樣（IsSampledScan 取 AND）。
        var current = new Dictionary<string, (DbKeywordLogEntry Entry, int HitCount, bool IsSampledScan)>(StringComparer.Ordinal);
        foreach (var h in currentHits ?? [])
        {
            // The key is built the same way as a stored FindingKey, so hits and earlier findings
            // meet on one key space.
            var key = MakeKey(h.TargetServer, h.TargetDatabase, h.TableName, h.ColumnName, h.RuleName);
            // Example: two hits on one key, sampled with 3 and full with 7, merge to HitCount 7
            // and IsSampledScan false. The first hit's Entry is kept.
            if (current.TryGetValue(key, out var cur))
                current[key] = (cur.Entry, Math.Max(cur.HitCount, h.HitCount), cur.IsSampledScan && h.IsSampledScan);
            else
                current[key] = (h, h.HitCount, h.IsSampledScan);
        }

        // —— 本次命中 ——
        foreach (var (key, cur) in current)
        {
            var hitCount = cur.HitCount;
            DbKeywordFinding f;
            if (!prev.TryGetValue(key, out var existing))
            {
                // LastNotified is set to now so the reminder interval starts counting from this
                // first report.
                f = new DbKeywordFinding
                {
                    FindingKey = key,
                    TargetServer = cur.Entry.TargetServer ?? "",
                    TargetDatabase = cur.Entry.TargetDatabase ?? "",
                    TableName = cur.Entry.TableName ?? "",
                    ColumnName = cur.Entry.ColumnName ?? "",
                    RuleName = cur.Entry.RuleName ?? "",
                    Category = cur.Entry.Category ?? "",
                    FirstSeen = now,
                    LastSeen = now,
                    LastHitCount = hitCount,
                    Status = StatusOpen,
                    ResolvedAt = null,
                    LastNotified = now,
                };
                result.NewItems.Add(new DbKeywordFindingChange { Finding = f, PreviousHitCount = 0, CurrentHitCount = hitCount });
                result.ToSave.Add(f);
                continue;
            }

            // 既有
            var prevHit = existing.LastHitCount;
            // LastSeen advances even for sampled hits, although the count does not.
            existing.LastSeen = now;
            // 本輪為抽樣比對時，不回寫 LastHitCount。
            if (!cur.IsSampledScan) existing.LastHitCount = hitCount;
            // A null category on the hit keeps the stored category.
            existing.Category = cur.Entry.Category ?? existing.Category; // 類別校正
            // prevHit was read before LastHitCount was overwritten, so the change records the
            // stored and the new count side by side.
            var change = new DbKeywordFindingChange { Finding = existing, PreviousHitCount = prevHit, CurrentHitCount = hitCount };

            // 數量增加：個資與抽樣命中不列入
            if (!IsPii(existing.Category) && !cur.IsSampledScan && hitCount > prevHit)
            {
                // Reporting an increase also resets the reminder clock, so the same finding is not
                // reminded about soon after.
                existing.LastNotified = now;
                result.IncreasedItems.Add(change);
            }
            // 持續存在提醒（0 代表不提醒）
            else if (reminderDays > 0 && (existing.LastNotified is null || now - existing.LastNotified.Value >= TimeSpan.FromDays(reminderDays)))
            {
                // With reminderDays 7, a finding last notified exactly 7 days ago is reminded and
                // one notified 6 days ago counts as unchanged. A null LastNotified is reminded at
                // once.
                existing.LastNotified = now;
                result.ReminderItems.Add(change);
            }
            else
            {
                result.UnchangedCount++;
            }
            // Every finding hit this round is saved, whichever group it landed in.
            result.ToSave.Add(existing);
        }

        // —— 上次開啟的發現事項：本輪沒看到 ——
        // · 資料表本輪已完整掃描過且該規則本輪有啟用 → 已清除；
        // · 否則本輪未驗證，保留 Open。
        foreach (var (key, f) in prev)
        {
            // Findings already handled in the hit loop are skipped.
            if (current.ContainsKey(key)) continue;
            // Callers must build this set with TableKey, because the lookup uses that normalized
            // form.
            var tableScanned = fullyScannedTableKeys is not null
                               && fullyScannedTableKeys.Contains(TableKey(f.TargetServer, f.TargetDatabase, f.TableName));
            // Rule names are looked up as stored, using whatever comparer the caller's set was
            // built with.
            var ruleActive = activeRuleNames is not null && activeRuleNames.Contains(f.RuleName ?? "");
            // Both checks must pass, so a null set, a failed connection or an inactive rule leaves
            // the finding Open.
            if (tableScanned && ruleActive)
            {
                f.Status = StatusResolved;
                f.ResolvedAt = now;
                // 清除時不改寫 LastNotified。
                result.ResolvedItems.Add(new DbKeywordFindingChange { Finding = f, PreviousHitCount = f.LastHitCount, CurrentHitCount = 0 });
                result.ToSave.Add(f);
            }
            else
            {
                // UnchangedCount also includes open findings that were not seen this round and
                // could not be verified.
                result.UnchangedCount++;
            }
        }

        // 下次提醒日
        if (reminderDays > 0)
        {
            // Pending items are the Open findings in ToSave plus the previous open findings not
            // added to it. Resolved findings are excluded.
            var pending = result.ToSave.Where(f => f.Status == StatusOpen)
                .Concat(prev.Values.Where(f => f.Status == StatusOpen && !result.ToSave.Contains(f)));
            DateTime? next = null;
            foreach (var f in pending)
            {
                // A finding notified 3 days ago with reminderDays 7 is due in 4 days. A null
                // LastNotified is treated as now, so that finding is due reminderDays from now.
                var due = (f.LastNotified ?? now) + TimeSpan.FromDays(reminderDays);
                if (next is null || due < next) next = due;
            }
            // NextReminder stays null when nothing is pending.
            result.NextReminder = next;
        }
        return result;
    }

    /// <summary>類別顯示文字。</summary>
    public static string CategoryText(string? category) =>
        IsPii(category) ? "個資" : IsAttack(category) ? "攻擊特徵" : "竄改";

    public static string BuildSubject(string host, DbKeywordFindingCompareResult r, bool notifyResolved)
    {
        var parts = new List<string>();
        // Scan-suspect changes are counted from NewItems and IncreasedItems, so they are also
        // included in those two counts.
        var suspectCount = ScanSuspectChanges(r).Count;
        if (suspectCount > 0) parts.Add($"疑似自動化弱點掃描 {suspectCount} 處");
        if (r.NewItems.Count > 0) parts.Add($"新發現 {r.NewItems.Count} 項");
        if (r.IncreasedItems.Count > 0) parts.Add($"數量增加 {r.IncreasedItems.Count} 項");
        if (notifyResolved && r.ResolvedItems.Count > 0) parts.Add($"已清除 {r.ResolvedItems.Count} 項");
        if (r.ReminderItems.Count > 0) parts.Add($"仍存在提醒 {r.ReminderItems.Count} 項");
        // With no parts, the subject reads as "no change".
        return $"主機【{host}】資料庫關鍵字檢查：" + (parts.Count > 0 ? string.Join("、", parts) : "無變化");
    }

    /// <summary>
    /// currentHits is used only by the scan-suspect summary, to list the individual attack rules
    /// behind each flagged column.
    /// </summary>
    public static string BuildBody(string host, DbKeywordFindingCompareResult r, bool notifyResolved, int reminderDays, DateTime now,
        IEnumerable<DbKeywordLogEntry>? currentHits = null)
    {
        var sb = new StringBuilder();
        sb.Append($"來自於主機【{Enc(host)}】的訊息<P>");
        AppendScanSuspectSummary(sb, r, currentHits);
        AppendSection(sb, "【新發現】", r.NewItems, now, showPrevious: false);
        AppendSection(sb, "【數量增加】", r.IncreasedItems, now, showPrevious: true);
        // The resolved section follows the same notifyResolved switch as BuildSubject.
        if (notifyResolved) AppendSection(sb, "【已清除】（本輪完整掃描未再發現）", r.ResolvedItems, now, showPrevious: false, resolved: true);
        AppendSection(sb, $"【仍存在提醒】（每 {reminderDays} 天彙整一次）", r.ReminderItems, now, showPrevious: false, showSince: true);
        sb.Append("<br/>");
        if (r.UnchangedCount > 0)
            sb.Append($"另有 {r.UnchangedCount} 項持續存在、未變化，不重複通知。");
        // The next-reminder date appears only when reminders are enabled and Compare found a
        // pending finding.
        if (reminderDays > 0)
        {
            if (r.NextReminder.HasValue)
                sb.Append($"下次彙整提醒：{r.NextReminder.Value:yyyy-MM-dd}。");
        }
        else
        {
            sb.Append("定期提醒已關閉。");
        }
        sb.Append("<br/>完整清單請見主程式週報或中控台「資料庫關鍵字檢查結果」。<br/>");
        return sb.ToString();
    }

    /// <summary>「疑似自動化弱點掃描」項目的研判摘要＋建議處置（插入各發現事項區段之前）。</summary>
    private static void AppendScanSuspectSummary(StringBuilder sb, DbKeywordFindingCompareResult r,
        IEnumerable<DbKeywordLogEntry>? currentHits)
    {
        var items = ScanSuspectChanges(r);
        // Without scan-suspect changes, the body gets no summary block at all.
        if (items.Count == 0) return;

        // Keeps attack hits but drops the aggregate rule itself, leaving only the concrete rules
        // that triggered the suspicion.
        var allHits = (currentHits ?? []).Where(h => IsAttack(h.Category)
            && !string.Equals(h.RuleName?.Trim(), "MELNERIO-0000-0000 疑似自動化弱點掃描", StringComparison.OrdinalIgnoreCase)).ToList();

        sb.Append($"<br/>【疑似自動化弱點掃描】{items.Count} 處<br/>");

        // 依伺服器、資料庫、資料表、欄位排序
        var grouped = items.OrderBy(i => i.Finding.TargetServer).ThenBy(i => i.Finding.TargetDatabase)
            .ThenBy(i => i.Finding.TableName).ThenBy(i => i.Finding.ColumnName);
        foreach (var c in grouped)
        {
            var f = c.Finding;

            // Hits are matched on the normalized location only, not the rule, so every attack rule
            // hit on that column is gathered.
            var tableHits = allHits.Where(h => Norm(h.TargetServer) == Norm(f.TargetServer)
                                               && Norm(h.TargetDatabase) == Norm(f.TargetDatabase)
                                               && Norm(h.TableName) == Norm(f.TableName)
                                               && Norm(h.ColumnName) == Norm(f.ColumnName));

            // 同一欄位出現的攻擊規則名稱去重，依嚴重度排序
            var names = tableHits
                .Select(h =>
                {
                    // A built-in rule contributes its canonical name and severity rank. An unknown
                    // one contributes rank 0 and its raw name, and Distinct then removes repeated
                    // pairs.
                    var baseRule = BuiltinAttackRules.FindByRuleName(h.RuleName);
                    return baseRule is not null
                        ? (Severity: BuiltinAttackRules.SeverityRank(baseRule.Severity), RuleName: baseRule.Name)
                        : (Severity: 0, RuleName: h.RuleName ?? "");
                })
                .Distinct()
                .OrderByDescending(k => k.Severity)
                .ThenBy(k => k.RuleName, StringComparer.Ordinal)
                .Select(k => k.RuleName).ToList();
            

            // Database-derived names are HTML-encoded because the body is HTML.
            sb.Append($"資料庫 {Enc(f.TargetServer)}/{Enc(f.TargetDatabase)}，資料表 {Enc(f.TableName)}，欄位 {Enc(f.ColumnName)}：");
            // This fallback wording appears when currentHits was not given or no hit matched the
            // column.
            sb.Append(names.Count > 0
                ? $"同時出現 {Enc(string.Join("、", names))} 共 {names.Count} 種攻擊特徵"
                : "同時出現多種攻擊特徵");
            
            sb.Append($"，合計 {HitCountText(f.Category, c.CurrentHitCount)} 筆");
            // The previous count appears only for increased items, because new items carry 0.
            if (c.PreviousHitCount > 0) sb.Append($"（上次 {HitCountText(f.Category, c.PreviousHitCount)} 筆）");
            
            sb.Append("，研判曾遭自動化弱點掃描（掃描工具送出大量攻擊字串，被網站寫進資料庫）。");

            sb.Append("<br/>");
        }

        sb.Append("建議處置：<br/>");
        sb.Append("(1) 這些資料可能是多年前掃描留下的殘留，不一定是正在發生的攻擊；請依資料的建立時間（若資料表有時間欄位）對照網站存取紀錄（IIS 紀錄、WAF），找出來源 IP 與時間。<br/>");
        sb.Append("(2) 確認寫入此欄位的程式使用參數化查詢與輸入驗證。<br/>");
        sb.Append("(3) 確認此欄位顯示到網頁時有做輸出編碼（HTML 編碼），避免儲存型跨站腳本。<br/>");
        sb.Append("(4) 確認後清理這些測試資料；若屬正常內容（例如資安教學文章），可在檢查目標設定「排除資料表」。<br/>");
    }

    /// <summary>
    /// The label is the category text, tagged as an aggregate judgment for scan suspects or with
    /// the built-in severity for attack rules that have one.
    /// </summary>
    private static string CategoryLabel(DbKeywordFinding f)
    {
        var name = CategoryText(f.Category);
        if (IsScanSuspect(f)) return $"{name}／彙整判斷";
        var severity = IsAttack(f.Category) ? BuiltinAttackRules.FindByRuleName(f.RuleName)?.Severity : null;
        return !string.IsNullOrEmpty(severity) ? $"{name}／{severity}" : name;
    }

    /// <summary>
    /// An empty list adds nothing. Items sort by SeverityOrder descending and then by location and
    /// rule, and resolved mode takes precedence over showPrevious.
    /// </summary>
    private static void AppendSection(StringBuilder sb, string title, List<DbKeywordFindingChange> items, DateTime now, bool showPrevious, bool resolved = false, bool showSince = false)
    {
        if (items.Count == 0) return;
        sb.Append($"<br/>{Enc(title)} {items.Count} 項<br/>");
        foreach (var c in items.OrderByDescending(i => SeverityOrder(i.Finding))
                     .ThenBy(i => i.Finding.TargetServer)
                     .ThenBy(i => i.Finding.TargetDatabase)
                     .ThenBy(i => i.Finding.TableName)
                     .ThenBy(i => i.Finding.ColumnName)
                     .ThenBy(i => i.Finding.RuleName))
        {
            var f = c.Finding;
            sb.Append($"資料庫 {Enc(f.TargetServer)}/{Enc(f.TargetDatabase)}，資料表 {Enc(f.TableName)}，欄位 {Enc(f.ColumnName)}，");
            sb.Append($"規則【{Enc(f.RuleName)}】（{CategoryLabel(f)}）");
            // Resolved items show only the last count, because their current count is 0.
            if (resolved) sb.Append($"，上次 {HitCountText(f.Category, c.PreviousHitCount)} 筆");
            else if (showPrevious) sb.Append($"，命中 {HitCountText(f.Category, c.CurrentHitCount)} 筆（上次 {HitCountText(f.Category, c.PreviousHitCount)} 筆）");
            else sb.Append($"，命中 {HitCountText(f.Category, c.CurrentHitCount)} 筆");
            // The cast truncates the day count: 9.8 days since first seen prints as 9.
            if (showSince) sb.Append($"，首次發現 {f.FirstSeen:yyyy-MM-dd}（已 {(int)(now - f.FirstSeen).TotalDays} 天）");
            sb.Append("<br/>");
        }
    }
    /// <summary>郵件 HTML 用編碼。</summary>
    private static string Enc(string? s) => WebUtility.HtmlEncode(s ?? "");
}
