/*
 * Parses and validates what operators type for host alert settings: percentage thresholds, a
 * network traffic threshold in KB/s, and a list of Windows event IDs. Every parser first passes
 * the text through Normalize, so full-width digits and spaces and the '、' comma become their ASCII
 * forms. It then parses with NumberStyles.None and the invariant culture. Each Try method returns
 * false with a user-facing message in error, or true with error set to null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EvnoRio
{
    /// <summary>
    /// 主機中心「資料輸入」共用的文字轉數值與驗證規則（WebUI / Desktop 共用）。
    /// 設計原則：前端可先做即時回饋，但凡以後端驗證為準 — 邊界或格式不符時回傳錯誤訊息，
    /// 不硬編碼、不伴隨提示內容，避免 DLL 跟著修改。
    /// </summary>
    public static class HostInfoInput
    {
        /// <summary>告警門檻(%)下限</summary>
        public const int PercentMin = 0;
        /// <summary>告警門檻(%)上限</summary>
        public const int PercentMax = 100;
        /// <summary>Windows 事件代碼(Event ID)下限</summary>
        public const int EventIdMin = 0;
        /// <summary>Windows 事件代碼(Event ID)上限</summary>
        public const int EventIdMax = 65535;
        /// <summary>監控事件代碼最多筆數</summary>
        public const int MaxEventIds = 50;

        /// <summary>
        /// 文字正規化：Unicode NFKC（全形數字/空白 → 半形）＋ 中文頓號「、」轉半形逗號 ＋ 去頭尾空白。
        /// 多語系輸入（如注音、IME 全形輸入）一律先經此正規化再驗證，減少單一語言操作依賴。
        /// </summary>
        public static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Example: "１２、３" becomes "12,3"; null or empty input yields an empty string, which
            // then fails the integer parsers.
            return text.Normalize(NormalizationForm.FormKC).Replace('、', ',').Trim();
        }

        /// <summary>Parse 整數百分比 (0–100)。邊界或格式不符時以 PercentMin/PercentMax 嵌入訊息。</summary>
        public static bool TryParsePercent(string text, string fieldName, out int value, out string error)
        {
            value = 0;
            // NumberStyles.None rejects signs, inner whitespace, group separators and decimals, so
            // "-1", "+5", "1,000" and "5.0" all fail. Values beyond int range also fail to parse
            // and get the same message as out-of-range values.
            if (!int.TryParse(Normalize(text), NumberStyles.None, CultureInfo.InvariantCulture, out value)
                || value < PercentMin || value > PercentMax)
            {
                error = $"「{fieldName}」請輸入 {PercentMin}～{PercentMax} 的整數（單位 %；0 表示不告警）。";
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>Parse 網路流量(KB/s)門檻；0 表示不告警。邊界或格式不符時以 0 嵌入訊息。</summary>
        public static bool TryParseNetworkKBps(string text, out int value, out string error)
        {
            value = 0;
            // Only a lower bound is enforced here, so any value up to int.MaxValue passes.
            if (!int.TryParse(Normalize(text), NumberStyles.None, CultureInfo.InvariantCulture, out value) || value < 0)
            {
                error = "「網路流量高於」請輸入 0 以上的整數（單位 KB/s；0 表示不告警）。";
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>
        /// Parse 監控事件代碼串。空字串視為不監控事件代碼（OK，normalized = ""）。
        /// 格式：逗號分隔整數，每個於 [EventIdMin, EventIdMax]、不重複、最多 MaxEventIds 個。
        /// 接受全形數字/空白/頓號（Normalize）；normalized 為去重、不含空白的標準形式（以逗號分隔）。
        /// </summary>
        public static bool TryParseEventIds(string text, out string normalized, out string error)
        {
            normalized = string.Empty;
            string s = Normalize(text);
            // Input that is empty after normalization counts as success, with normalized set to
            // "".
            if (s.Length == 0) { error = null; return true; }

            var list = new List<int>();
            foreach (string part in s.Split(',').Select(p => p.Trim()))
            {
                // Empty parts from input like "1,,2" or a trailing comma are skipped rather than
                // rejected.
                if (part.Length == 0) continue;
                if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
                    || value < EventIdMin || value > EventIdMax)
                {
                    error = $"「事件代碼」中的「{part}」不是有效的事件代碼，請輸入 {EventIdMin}～{EventIdMax} 的整數，多個以逗號分隔（例如 1309,1000）。";
                    return false;
                }
                // Duplicates are dropped and first-seen order is kept, e.g. "1000, 1309,1000"
                // yields "1000,1309".
                if (!list.Contains(value)) list.Add(value);
            }
            // The limit counts distinct IDs after deduplication, so 60 entries containing only 50
            // distinct values pass.
            if (list.Count > MaxEventIds)
            {
                error = $"「事件代碼」最多 {MaxEventIds} 個。";
                return false;
            }
            normalized = string.Join(",", list);
            error = null;
            return true;
        }
    }
}
