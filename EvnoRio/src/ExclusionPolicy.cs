/*
 * Decides whether a file path falls inside the scan exclusion scope, built from ExCludePath rules
 * plus a set of builtin folder names. Each factory gathers rules from a rule list, a ScanData
 * batch or the database table and passes them to the private constructor. The constructor sorts
 * each rule by Type into a full-path set, a folder-prefix list or a file-name list, and drops any
 * rule whose path fails to normalize. IsExcluded normalizes the query path once, then checks
 * builtin segment names, folder prefixes, exact file paths and file-name patterns in that order,
 * returning true on the first hit. The rule collections are filled only in the constructor.
 */
namespace EvnoRio
{
    using Dapper;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using EvnoRio.DataAccess;

    /// <summary>
    /// 正式掃描範圍排除規則（ExCludePath，Type：0 資料夾 / 1 檔案 / 2 全域）。
    /// 用途：不論是主機實掃（DataGerenator）還是樣本掃描（水庫），
    /// 凡命中排除路徑的檔案都跳過掃描、不列入樣本，確保兩邊掃描範圍一致。
    /// - 內建排除資料夾（BuiltinExcludeFolders）於檔案區段就排除，不論 ExCludePath 是否配置；
    ///   檢體中定義了這些路徑時，樣本掃描改以這裡為準（實測 = 掃描程式本身隱藏的排除規則）。
    /// - 檔案：比對完整路徑（不分大小寫）
    /// - 資料夾：完整路徑為該檔案之上層目錄時排除（並向上遞迴比對，含所有子目錄）
    /// - 全域：比對檔名（支援 * 萬用字元或完整檔名）
    /// </summary>
    public sealed class ExclusionPolicy
    {
        /// <summary>
        /// Comma-separated default that LoadBuiltinFolderNames uses when config.ini gives no
        /// override. Each entry is matched against single path segments, not full paths, so
        /// "Program Files (x86)" excludes that folder name at any depth.
        /// </summary>
        public const string DefaultBuiltinFolders = "System Volume Information,$RECYCLE.BIN,RECYCLE.BIN,Program Files (x86),RECYCLED,$AV_ASW,$360RECYCLE,by360SandBox,$AVG,ESET,$Recycle.Bin,RECYCLER,PerfLogs";

        /// <summary>
        /// Normalized full file paths compared through the set's case-insensitive comparer, so rule
        /// "c:\temp\a.txt" matches a query of "C:\Temp\A.TXT".
        /// </summary>
        private readonly HashSet<string> _files;
        /// <summary>
        /// Normalized folder paths, each stored with a trailing directory separator so a prefix
        /// match cannot catch a sibling folder whose name merely starts the same way.
        /// </summary>
        private readonly List<string> _folders;
        /// <summary>
        /// Raw is the trimmed rule text. Pattern is null when the rule has no '*', and then Raw is
        /// compared to the file name directly.
        /// </summary>
        private readonly List<(string Raw, Regex Pattern)> _globals;
        /// <summary>
        /// Folder names matched one path segment at a time, ignoring case.
        /// </summary>
        private readonly HashSet<string> _builtin;

        /// <summary>內建排除資料夾名稱清單。</summary>
        public IReadOnlyList<string> BuiltinFolderNames => _builtin.ToList();

        /// <summary>檔案規則條數。</summary>
        public int FileRuleCount => _files.Count;

        /// <summary>資料夾規則條數。</summary>
        public int FolderRuleCount => _folders.Count;

        /// <summary>全域規則條數。</summary>
        public int GlobalRuleCount => _globals.Count;

        /// <summary>
        /// Null rule lists and null builtin lists are treated as empty, and a rule with a Type
        /// other than 0, 1 or 2 falls through the switch and is ignored.
        /// </summary>
        private ExclusionPolicy(IEnumerable<ScanData.ExFilePath> rules, IEnumerable<string> builtinFolders)
        {
            _files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _folders = new List<string>();
            _globals = new List<(string, Regex)>();
            // Blank names are dropped and the rest are trimmed, so a config value like "ESET ,
            // PerfLogs" still matches exactly.
            _builtin = new HashSet<string>((builtinFolders ?? Enumerable.Empty<string>())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);

            foreach (var rule in rules ?? Enumerable.Empty<ScanData.ExFilePath>())
            {
                if (rule == null || string.IsNullOrWhiteSpace(rule.Path)) continue;
                var p = rule.Path.Trim();
                // NormalizePath calls Path.GetFullPath, which can throw on a malformed path; the
                // catch drops only that one rule.
                try
                {
                    switch (rule.Type)
                    {
                        case 1: // 檔案（完整路徑相符）
                            _files.Add(NormalizePath(p));
                            break;
                        case 0: // 資料夾（含子目錄，尾端補目錄分隔符）
                            // Example: rule "D:\Data\" normalizes to "D:\Data" and is stored as
                            // "D:\Data\", so "D:\Data\x.txt" and "D:\Data" itself match, but
                            // "D:\Database\x.txt" does not.
                            _folders.Add(NormalizePath(p) + Path.DirectorySeparatorChar);
                            break;
                        case 2: // 全域（依檔名比對，支援 * 萬用字元）
                            // Wildcard example: "*.tmp" escapes to "\*\.tmp", and the escaped star
                            // becomes ".*", giving "^.*\.tmp$". Other regex metacharacters stay
                            // literal, and the 3-second timeout bounds each match.
                            _globals.Add((p, p.Contains('*')
                                ? new Regex("^" + Regex.Escape(p).Replace(@"\*", ".*") + "$",
                                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(3))
                                : null));
                            break;
                    }
                }
                catch { /* 規則路徑格式異常則略過，不影響其餘規則 */ }
            }
        }

        /// <summary>由既有的 ExclusionPolicy 規則清單（例如 ScanData.ExFilePathList）建立。</summary>
        public static ExclusionPolicy From(IEnumerable<ScanData.ExFilePath> rules) =>
            new ExclusionPolicy(rules, LoadBuiltinFolderNames());

        /// <summary>由掃描批次（AppraisalData 已反序列化出的 ScanData）建立；ScanData 為 null 時回空政策。</summary>
        public static ExclusionPolicy From(ScanData scanData) =>
            From(scanData?.ExFilePathList);

        /// <summary>直接從資料庫讀取 ExCludePath 建立排除政策（掃描路徑下沒有 ScanDatainfo.xml、只有本機 DB 時用；
        /// 例如 DB Server 上的 SamplingService 掃描 D:\ 繞過共享時）。</summary>
        public static ExclusionPolicy FromDatabase()
        {
            var rules = new List<ScanData.ExFilePath>();
            using (var conn = DatabaseFactory.CreateDatabaseProvider(Utility.DatabaseType, Utility.ConnectionString).GetConnection())
            {
                foreach (dynamic row in conn.Query("SELECT FilePath, ItemType FROM ExCludePath"))
                {
                    IDictionary<string, object> d = row;
                    // A null ItemType falls back to 0, which the constructor treats as a folder
                    // rule.
                    rules.Add(new ScanData.ExFilePath
                    {
                        Path = d["FilePath"]?.ToString(),
                        Type = Convert.ToInt32(d["ItemType"] ?? 0),
                    });
                }
            }
            // Going through From(rules) attaches the builtin folder names loaded from config, the
            // same as the other factories.
            return From(rules);
        }

        /// <summary>路徑是否落在排除範圍內。</summary>
        public bool IsExcluded(string path)
        {
            // Blank input, and any path that GetFullPath rejects, is reported as not excluded
            // rather than throwing.
            if (string.IsNullOrWhiteSpace(path)) return false;
            string norm;
            try { norm = NormalizePath(path); } catch { return false; }

            // 0. 內建排除資料夾：路徑上任一層目錄名命中即排除（例如 System Volume Information、$RECYCLE.BIN）；
            //    檢體若有設定，以檢體為準（仿照掃描程式硬編碼的排除名單，取代正式環境尚未配置的 ExCludePath）
            if (_builtin.Count > 0)
            {
                // Both separator kinds are split on and empty segments are skipped. The last
                // segment is the file name itself, so a file whose name equals a builtin entry is
                // also excluded. Example: "C:\$RECYCLE.BIN\S-1\a.txt" hits on the segment
                // "$RECYCLE.BIN".
                foreach (var seg in norm.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    if (seg.Length > 0 && _builtin.Contains(seg)) return true;
            }

            // Appending a separator lets a path equal to an excluded folder match too: "D:\Data"
            // becomes "D:\Data\" and matches the stored rule "D:\Data\".
            var withSep = norm + Path.DirectorySeparatorChar;

            // 1. 資料夾區段：檔案位於被排除資料夾（含子目錄）之下
            foreach (var folder in _folders)
                if (withSep.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return true;

            // 2. 檔案區段：完整路徑相符
            if (_files.Contains(norm)) return true;

            // 3. 全域區段：檔名比對
            if (_globals.Count > 0)
            {
                // Trailing separators were already trimmed by normalization, so for a folder path
                // this yields the last folder name.
                var fileName = Path.GetFileName(norm);
                foreach (var (raw, pattern) in _globals)
                {
                    if (pattern != null)
                    {
                        if (pattern.IsMatch(fileName)) return true;
                    }
                    else if (string.Equals(fileName, raw, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        /// <summary>規則摘要（供記錄 log 用）。</summary>
        public string Describe() =>
            $"排除規則：檔案 {_files.Count} 條、資料夾 {_folders.Count} 條、全域 {_globals.Count} 條；內建排除資料夾：{(_builtin.Count == 0 ? "無" : string.Join(",", _builtin))}";

        /// <summary>內建排除資料夾名稱清單（掃描程式硬編碼那組，逗號分隔，大小寫不敏感）；可用 config.ini [System] BuiltinExcludeFolders 覆寫，配置項不存在則用 DefaultBuiltinFolders。</summary>
        public static IReadOnlyList<string> LoadBuiltinFolderNames()
        {
            string raw = DefaultBuiltinFolders;
            // If the configured value splits into no names, the list is empty and IsExcluded skips
            // the builtin step entirely. Both ',' and ';' separate entries.
            try { raw = Utility.ConfigReader.GetString("System", "BuiltinExcludeFolders", DefaultBuiltinFolders) ?? DefaultBuiltinFolders; }
            catch { /* 讀 config.ini 失敗則用內建預設 */ }
            return raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                      .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        /// <summary>GetFullPath（解析相對路徑與 ..）＋ 移除尾端分隔符，供比對（資料夾比對模式會自行補回分隔符）。</summary>
        private static string NormalizePath(string path) =>
            Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
