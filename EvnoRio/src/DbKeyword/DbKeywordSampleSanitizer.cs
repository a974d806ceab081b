namespace EvnoRio.DbKeyword
{
    /// <summary>攻擊樣本顯示用的中性化：把樣本的 &lt; / &gt; 轉為全形字元，
    /// 使其交給 HTML 顯示時不會形成標籤；控制字元（CR/LF…）以空白取代。</summary>
    public static class DbKeywordSampleSanitizer
    {
        /// <summary>中性化：'&lt;'→'＜'、'&gt;'→'＞'，控制字元（含 CR/LF）→空白；null/空回傳空字串。</summary>
        public static string Neutralize(string? sample)
        {
            // Each character maps to exactly one character, so the output has the same length as
            // the input.
            if (string.IsNullOrEmpty(sample)) return "";
            var sb = new System.Text.StringBuilder(sample.Length);
            foreach (char c in sample)
            {
                // char.IsControl includes tab, CR, LF and NUL, so a multi-line sample becomes a
                // single line.
                if (c == '<') sb.Append('＜');
                else if (c == '>') sb.Append('＞');
                else if (char.IsControl(c)) sb.Append(' ');
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
