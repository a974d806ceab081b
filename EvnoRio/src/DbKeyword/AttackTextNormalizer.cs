using System.Text.RegularExpressions;

namespace EvnoRio.DbKeyword
{
    /// <summary>攻擊特徵命中所用的「正規化文字」與長度截斷的共用定義。
    /// 正規化為「粗過濾」而非唯一命中判準：原值本身仍另行比對。</summary>
    public static class AttackTextNormalizer
    {
        /// <summary>正規化逐次 regex.Replace 的時限，防惡意輸入造成卡死。
        /// 逾時時 Normalize 改回傳只去除 NUL、轉換斜線並轉小寫的截斷原文。</summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(200);

        /// <summary>過長值截至此長度再比對與正規化。</summary>
        public const int MaxLength = 4000;

        /// <summary>非空值截至 MaxLength；null 回空字串（raw 比對路徑與 Normalize 共用）。</summary>
        public static string Truncate(string? value)
        {
            // For example, a 5000-character value keeps its first 4000 characters.
            if (string.IsNullOrEmpty(value)) return "";
            return value.Length <= MaxLength ? value : value[..MaxLength];
        }

        /// <summary>回傳「截斷後的正規化文字」。表示式逾時則退回簡化處理的截斷原文。</summary>
        public static string Normalize(string? value)
        {
            var s = Truncate(value);
            if (s.Length == 0) return s;
            try
            {
                // These run before URL decoding, so the sequences are still in their %-encoded
                // form when they are matched.
                s = OverlongDot.Replace(s, ".");
                s = OverlongSlash.Replace(s, "/");
                s = OverlongBackslash.Replace(s, "\\");
                // "%252e" becomes "%2e" and then "."; a third layer of encoding stays encoded.
                for (int i = 0; i < 2; i++)   // 最多兩輪解碼，處理雙重編碼
                {
                    var next = SafeUnescape(s);
                    if (next == s) break;
                    s = next;
                }
                s = System.Net.WebUtility.HtmlDecode(s);
                // Backslashes are converted after decoding, so a decoded %5c also becomes '/'.
                s = s.Replace("\0", "").Replace('\\', '/');
                s = SqlInlineComment.Replace(s, "");
                s = Whitespace.Replace(s, " ").ToLowerInvariant();
                return s;
            }
            catch (RegexMatchTimeoutException)
            {
                // The fallback starts again from the original value and discards the partial work.
                return Truncate(value).Replace("\0", "").Replace('\\', '/').ToLowerInvariant();
            }
        }

        /// <summary>URL 解碼；不含 % 時原樣回傳，解碼失敗時回傳原文，不中斷命中判定。</summary>
        private static string SafeUnescape(string s)
        {
            // Values with no '%' skip the decode call entirely.
            if (s.IndexOf('%') < 0)
                return s;
            try
            {
                return Uri.UnescapeDataString(s);
            }
            catch (Exception)
            {
                return s;
            }
        }

        private static readonly Regex OverlongDot        = new Regex(@"%c0%ae", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Timeout);
        private static readonly Regex OverlongSlash      = new Regex(@"%c0%af", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Timeout);
        private static readonly Regex OverlongBackslash  = new Regex(@"%c1%9c", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Timeout);
        private static readonly Regex SqlInlineComment   = new Regex(@"/\*.*?\*/", RegexOptions.Singleline | RegexOptions.CultureInvariant, Timeout);
        private static readonly Regex Whitespace         = new Regex(@"\s+", RegexOptions.CultureInvariant, Timeout);
    }
}
