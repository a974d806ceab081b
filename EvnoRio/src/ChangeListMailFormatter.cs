/*
 * Builds the HTML body of a change-list mail in three blocks. The first is a total with per-type
 * counts, the second per-folder counts capped at topFolders, and the third the first topItems
 * detail lines followed by a remainder note. Every item value placed in the HTML goes through Enc,
 * and every count goes through N, which uses invariant thousands separators.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace EvnoRio
{
    /// <summary>
    /// 更新清單郵件的 HTML 組裝。
    ///
    /// 清單可能上千筆，每筆一行 HTML 會讓郵件過大；這裡改成「總數 +
    /// 依資料夾統計 + 前 N 筆明細」，N 是上限不是全量。
    ///
    /// 跳脫規則：串進郵件 HTML 的值一律過 WebUtility.HtmlEncode，
    /// 避免特製檔名（例如 a&lt;script&gt;.exe）造成 HTML 注入。
    /// </summary>
    public static class ChangeListMailFormatter
    {
        /// <summary>預設只在明細列出前面這麼多筆（可呼叫端覆寫）。</summary>
        public const int DefaultTopItems = 50;

        /// <summary>依資料夾統計預設最多列前幾個（可呼叫端覆寫）。</summary>
        public const int DefaultTopFolders = 20;

        /// <param name="items">差異清單，key＝差異類型、value＝路徑等明細字串。</param>
        /// <param name="typeOrder">差異類型統計的顯示順序；items 內出現但不在其中的類型會追加在後面。</param>
        /// <param name="remainderHint">明細超過上限時接在「其餘 N 筆未列出。」後面的說明。</param>
        /// <param name="topItems">明細列出上限。</param>
        /// <param name="topFolders">依資料夾統計列出上限。</param>
        public static string Build(
            IReadOnlyList<KeyValuePair<string, string>> items,
            IReadOnlyList<string> typeOrder,
            string remainderHint,
            int topItems = DefaultTopItems,
            int topFolders = DefaultTopFolders)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            typeOrder ??= Array.Empty<string>();
            // Negative limits are treated as zero. Then no folders or details are listed, but the
            // summary and remainder lines still print.
            if (topItems < 0) topItems = 0;
            if (topFolders < 0) topFolders = 0;

            var sb = new StringBuilder();
            int total = items.Count;

            // ── 差異類型統計 ───────────────────────────────────────────
            var typeCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            var unknownTypes = new List<string>();
            foreach (var it in items)
            {
                var key = it.Key ?? "";
                if (typeCounts.TryGetValue(key, out var c)) typeCounts[key] = c + 1;
                else
                {
                    typeCounts[key] = 1;
                    // Types missing from typeOrder are appended in first-seen order, and types in
                    // typeOrder are listed even with a zero count. Example: keys Add, Add, Del
                    // with order [Add, Mod] give 共 3 筆（Add 2、Mod 0、Del 1）.
                    if (!typeOrder.Contains(key)) unknownTypes.Add(key);
                }
            }
            var typeParts = typeOrder
                .Concat(unknownTypes)
                .Select(t => Enc(t) + " " + N(typeCounts.TryGetValue(t, out var n) ? n : 0));
            sb.Append($"共 {N(total)} 筆（{string.Join("、", typeParts)}）<br/>");

            // ── 依所在資料夾群組統計 ───────────────────────────────────────────
            var folders = items
                .GroupBy(it => FolderOf(it.Value), StringComparer.OrdinalIgnoreCase)
                .Select(g => new { Folder = g.Key, Count = g.Count() })
                .OrderByDescending(x => x.Count).ThenBy(x => x.Folder, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The folder list is grouped case-insensitively and sorted by count descending, then
            // by name. The key shown for a group is the first spelling met in items.
            sb.Append("<br/>");
            sb.Append(folders.Count > topFolders
                ? $"依資料夾統計（共 {N(folders.Count)} 個資料夾，列出筆數最多的 {N(topFolders)} 個）：<br/>"
                : "依資料夾統計：<br/>");
            foreach (var f in folders.Take(topFolders))
                sb.Append($"{Enc(f.Folder.Length == 0 ? "（無資料夾）" : f.Folder)}：{N(f.Count)} 筆<br/>");
            if (folders.Count > topFolders)
            {
                var rest = folders.Skip(topFolders).ToList();
                // Example: 25 folders with topFolders 20 lists 20 folders and sums the other 5
                // folders' counts into one line.
                sb.Append($"…其餘 {N(rest.Count)} 個資料夾，共 {N(rest.Sum(x => x.Count))} 筆<br/>");
            }

            // ── 明細區 ───────────────────────────────────
            sb.Append("<br/>");
            sb.Append(total > topItems
                ? "前 " + N(topItems) + " 筆明細：<br/>"
                : "明細：<br/>");
            foreach (var it in items.Take(topItems))
                sb.Append(Enc(it.Key ?? "") + "：" + Enc(it.Value ?? "") + "<br/>");
            // Example: 120 items with topItems 50 prints 50 detail lines, then 其餘 70 筆未列出。
            // followed by remainderHint.
            if (total > topItems)
                sb.Append($"<br/>其餘 {N(total - topItems)} 筆未列出。{remainderHint}<br/>");

            return sb.ToString();
        }

        /// <summary>取資料夾：最後一個路徑分隔符之前的部分；看不出路徑回空字串。</summary>
        private static string FolderOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            // Trailing separators are dropped first, so C:\a\b\ yields C:\a. A path with no
            // separator, or with one only at index 0 such as \x, yields an empty string.
            var t = path.TrimEnd('\\', '/');
            int i = t.LastIndexOfAny(new[] { '\\', '/' });
            return i > 0 ? t.Substring(0, i) : "";
        }

        /// <summary>郵件 HTML 值一律跳脫。</summary>
        private static string Enc(string s) => WebUtility.HtmlEncode(s);

        // 數字一律用不分文化的千分位格式。
        private static string N(int n) => n.ToString("N0", CultureInfo.InvariantCulture);
    }
}
