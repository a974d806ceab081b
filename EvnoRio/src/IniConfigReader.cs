/*
 * Reads and edits an INI file line by line, reloading the whole file on every call. Find locates a
 * key within its section, GetString and GetInt return the value or a default, and SetValue
 * replaces, inserts or appends the line and then rewrites the file. One static lock spans every
 * instance, so reads and writes through any reader in this process do not interleave.
 */
using System.Text;

namespace EvnoRio;

/// <summary>
/// config.ini 讀寫：[區段] 鍵=值（區段、鍵不分大小寫）。檔案或鍵不存在時讀取回傳預設值；
/// 寫入時保留其他行，缺區段就補在檔尾。未指定路徑時為 PathHelper.GetConfigPath()。
/// </summary>
public class IniConfigReader
{
    private static readonly object _gate = new object();
    private readonly string? _path;

    public IniConfigReader(string? path = null)
    {
        _path = path;
    }

    /// <summary>
    /// Resolved on every access, so a reader built without a path always follows the current config
    /// path.
    /// </summary>
    private string FilePath => _path ?? PathHelper.GetConfigPath();

    public string GetString(string section, string key, string defaultValue)
    {
        lock (_gate)
        {
            var lines = ReadLines();
            int i = Find(lines, section, key, out _);
            // The value is everything after the first '=', trimmed, so "Key = a=b" yields "a=b".
            return i < 0 ? defaultValue : lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }
    }

    /// <summary>
    /// An absent key yields "", which fails to parse and gives the default. So does non-integer
    /// text such as "5m".
    /// </summary>
    public int GetInt(string section, string key, int defaultValue) =>
        int.TryParse(GetString(section, key, ""), out int v) ? v : defaultValue;

    public void SetValue(string section, string key, string value)
    {
        lock (_gate)
        {
            var lines = ReadLines();
            // Example: for the lines "[Backup]", "A=1", "", "[Other]", setting Backup/B gives
            // sectionEnd 2, so the new B line goes right after A=1 and before the blank line.
            int i = Find(lines, section, key, out int sectionEnd);
            string line = key + "=" + value;
            if (i >= 0) lines[i] = line;
            else if (sectionEnd >= 0) lines.Insert(sectionEnd, line);
            else { lines.Add("[" + section + "]"); lines.Add(line); }
            // Writes UTF-8 without a byte-order mark.
            File.WriteAllLines(FilePath, lines, new UTF8Encoding(false));
        }
    }

    private List<string> ReadLines() =>
        File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : new List<string>();

    /// <summary>回傳鍵所在行（無則 -1）；sectionEnd＝區段內最後一個非空行的下一行（無此區段則 -1）。</summary>
    private static int Find(List<string> lines, string section, string key, out int sectionEnd)
    {
        sectionEnd = -1;
        bool inSection = false;
        for (int i = 0; i < lines.Count; i++)
        {
            string t = lines[i].Trim();
            if (t.StartsWith("[") && t.EndsWith("]"))
            {
                inSection = string.Equals(t.Substring(1, t.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                if (inSection) sectionEnd = i + 1;
                continue;
            }
            // Lines before any matching header never count, and neither do blank lines. Any other
            // line inside the section moves sectionEnd, even one without '='. So an inserted key
            // lands after the section's last non-blank line and before any trailing blank lines.
            if (!inSection || t.Length == 0) continue;
            sectionEnd = i + 1;
            int eq = t.IndexOf('=');
            // eq > 0 skips lines that start with '=', and the first matching key wins. If the
            // section header appears twice, the search continues into the later copy and
            // sectionEnd points into it.
            if (eq > 0 && string.Equals(t.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }
}
