/*
 * Locates the IIS server configuration, follows shared-configuration redirection, and turns the
 * logging settings into a list of log sources to analyze. Read picks the path, telling apart a
 * host without IIS from one whose settings file is missing or unreadable. It loads the XML without
 * locking the file and hands it to Parse with environment-variable expansion. Parse returns one
 * central source in CentralW3C or CentralBinary mode; otherwise it returns one source per site,
 * with siteDefaults filling unset attributes. Each source then goes through Validate, which
 * records problems and sets CanAnalyze. Read reports failures in Message rather than throwing.
 */
using System.Xml.Linq;

namespace EvnoRio.WebLog;

/// <summary>
/// IIS 紀錄設定（applicationHost.config）的讀取結果。
/// 集中紀錄時只有一個來源，否則每個網站各一個來源。
/// </summary>
public sealed class IisLogConfigResult
{
    /// <summary>這台主機有安裝 IIS</summary>
    public bool IisFound { get; init; }
    /// <summary>讀到的 applicationHost.config 路徑</summary>
    public string ConfigPath { get; init; } = "";
    /// <summary>
    /// Human-readable status, set on success as well as on failure; on failures Sources stays
    /// empty, so this text is the only explanation.
    /// </summary>
    public string Message { get; init; } = "";
    /// <summary>log 節點的 centralLogFileMode（Site / CentralW3C / CentralBinary）</summary>
    public string CentralLogFileMode { get; init; } = "Site";
    /// <summary>可以分析的來源（每個站台一個，或是一個集中檔）</summary>
    public List<IisLogSource> Sources { get; } = new();
    /// <summary>
    /// Site id to display name, filled from every site element in all modes; a later duplicate id
    /// overwrites an earlier one, and a missing or unparsable id becomes 0.
    /// </summary>
    public Dictionary<long, string> SiteNames { get; } = new();
}

public static class IisLogConfigReader
{
    /// <summary>設定檔沒有指定 directory 時使用的預設紀錄資料夾。</summary>
    public const string DefaultLogDirectory = @"%SystemDrive%\inetpub\logs\LogFiles";

    /// <summary>
    /// 本程式「自己看到的」applicationHost.config 路徑。
    /// 32 位元程序跑在 64 位元 OS 上時，System32 會被導向 WOW64 的 SysWOW64，
    /// 要改讀 Sysnative 才是實體的 system32。
    /// 用 <see cref="Environment.GetFolderPath"/> 取得 Windows 資料夾。
    /// </summary>
    public static string DefaultConfigPath() =>
        ConfigPathFor(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.Is64BitProcess, Environment.Is64BitOperatingSystem);

    /// <summary>
    /// Only a 32-bit process on a 64-bit OS goes through Sysnative: for example, "C:\Windows",
    /// false, true gives C:\Windows\Sysnative\inetsrv\config\applicationHost.config, and every
    /// other combination uses System32.
    /// </summary>
    public static string ConfigPathFor(string windowsDir, bool is64BitProcess, bool is64BitOs)
    {
        // 32 位元程序 + 64 位元 OS → System32 會被導向 WOW64，要走 Sysnative
        var inetsrv = !is64BitProcess && is64BitOs ? "Sysnative" : "System32";
        return Path.Combine(windowsDir, inetsrv, "inetsrv", "config", "applicationHost.config");
    }

    /// <summary>
    /// 以共用模式打開設定檔（允許 IIS 同時寫入或刪除），讀進 XDocument。
    /// </summary>
    private static XDocument LoadShared(string path)
    {
        // The share flags let the file open even while another process has it open for writing or
        // deletion; the stream is disposed once XDocument.Load has read it completely.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        return XDocument.Load(fs);
    }

    public static IisLogConfigResult Read(string? configPath = null)
    {
        // With no argument, the path is chosen for this process's bitness via DefaultConfigPath.
        var path = configPath ?? DefaultConfigPath();
        try
        {
            // File.Exists also returns false when access is denied, so the parent folders decide
            // whether IIS is present: either the config folder exists or inetsrv contains
            // w3wp.exe.
            if (!File.Exists(path))
            {
                // 區分「沒有 IIS」和「有 IIS、但這個程式看不到它的設定檔」。
                var iisDir = Path.GetDirectoryName(path);                           // .../inetsrv/config
                var configDirExists = iisDir != null && Directory.Exists(iisDir);          // 目錄看得到 ≠ 讀檔看得到
                var inetsrvDir = iisDir == null ? null
                    : Path.GetDirectoryName(iisDir);                                 // .../inetsrv
                var hasW3wp = inetsrvDir != null && Directory.Exists(inetsrvDir)
                    && File.Exists(Path.Combine(inetsrvDir, "w3wp.exe"));
                if (!configDirExists && !hasW3wp)
                    return new IisLogConfigResult { IisFound = false, ConfigPath = path,
                        Message = "未偵測到 IIS（找不到 applicationHost.config）" };

                // 分辨「沒有權限」與「檔案不存在」兩件事。
                try
                {
                    // 只確認能打開，不讀內容。
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                }
                catch (UnauthorizedAccessException)
                {
                    // An open attempt separates denied access from a truly absent file; if the
                    // open succeeds after all, no branch returns and reading continues below.
                    return new IisLogConfigResult { IisFound = true, ConfigPath = path,
                        Message = "已安裝 IIS，但沒有權限讀取 IIS 設定檔（請以系統管理員身分執行；正式服務以 SYSTEM 執行不受影響）" };
                }
                catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
                {
                    return new IisLogConfigResult { IisFound = true, ConfigPath = path,
                        Message = "已安裝 IIS，但找不到 applicationHost.config" };
                }
            }

            // redirection.config lives beside applicationHost.config; when its
            // configurationRedirection element has enabled="true", the settings are read from the
            // folder named by its path attribute, after environment variables are expanded.
            var redir = Path.Combine(Path.GetDirectoryName(path) ?? "", "redirection.config");
            var configPathUsed = path;
            var extraMsg = "";
            if (File.Exists(redir))
            {
                var redirEl = XDocument.Load(redir).Root?.Element("configurationRedirection");
                if (redirEl != null &&
                    string.Equals((string?)redirEl.Attribute("enabled"), "true", StringComparison.OrdinalIgnoreCase))
                {
                    var p = Path.Combine(Environment.ExpandEnvironmentVariables((string?)redirEl.Attribute("path") ?? ""),
                                         "applicationHost.config");
                    if (File.Exists(p))
                    {
                        configPathUsed = p;
                        extraMsg = "（IIS 共用設定：" + p + "）";
                    }
                    else
                    {
                        // When the redirect target is missing, the result carries the redirected
                        // path and no Sources.
                        return new IisLogConfigResult {
                            IisFound = true, ConfigPath = p,
                            Message = "IIS 使用共用設定，但讀不到 " + p + "，請改用手動指定紀錄資料夾" };
                    }
                }
            }

            var doc = LoadShared(configPathUsed);

            // Expansion is passed in as a delegate; here it resolves variables such as
            // %SystemDrive% in directory attributes.
            var result = Parse(doc, Environment.ExpandEnvironmentVariables, configPathUsed);
            // Message is init-only, so the redirect note is appended by building a copy.
            if (extraMsg != "")
                result = WithMessage(result, result.Message + extraMsg);
            // Validate mutates each source in place and checks the file system for the log folder
            // and its .log files.
            foreach (var src in result.Sources)
                Validate(src);
            return result;
        }
        catch (UnauthorizedAccessException)
        {
            // Covers denied access at any step, including redirection.config or the redirected
            // file.
            return new IisLogConfigResult { IisFound = true, ConfigPath = path,
                Message = "沒有權限讀取 IIS 設定檔（請以系統管理員或服務帳號執行）" };
        }
        catch (Exception ex)
        {
            // Catches anything else, for example malformed XML, and keeps the exception text in
            // the message.
            return new IisLogConfigResult { IisFound = true, ConfigPath = path,
                Message = "讀取 IIS 設定檔失敗：" + ex.Message };
        }
    }

    // Message 只能在建立時設定，所以複製一份新的結果。
    private static IisLogConfigResult WithMessage(IisLogConfigResult r, string msg)
    {
        // Sources and SiteNames are get-only, so the copy fills its own collections from the
        // originals.
        var o = new IisLogConfigResult { IisFound = r.IisFound, ConfigPath = r.ConfigPath,
            Message = msg, CentralLogFileMode = r.CentralLogFileMode };
        o.Sources.AddRange(r.Sources);
        foreach (var kv in r.SiteNames) o.SiteNames[kv.Key] = kv.Value;
        return o;
    }

    /// <summary>
    /// 解析 applicationHost.config。只取主控台需要的欄位。
    /// 每個站台先拿 siteDefaults 當底，站台自己的 logFile 有的欄位就覆蓋。
    /// </summary>
    public static IisLogConfigResult Parse(XDocument doc, Func<string, string> expand, string configPath = "")
    {
        // The document must have a system.applicationHost element under its root; otherwise no
        // sources are produced.
        var root = doc.Root?.Element("system.applicationHost");
        if (root == null)
            return new IisLogConfigResult { IisFound = true, ConfigPath = configPath,
                Message = "IIS 設定檔中沒有 system.applicationHost 區段" };

        var log = root.Element("log");
        // A missing log element, missing attribute or empty value gives "Site"; any value other
        // than the two central modes (compared case-insensitively) falls through to per-site
        // handling.
        var mode = Attr(log, "centralLogFileMode", "Site");
        // logInUTF8 defaults to true and is applied to every source produced.
        var utf8 = Bool(log, "logInUTF8", true);
        var sites = root.Element("sites");
        var siteDefaults = sites?.Element("siteDefaults")?.Element("logFile");

        var result = new IisLogConfigResult { IisFound = true, ConfigPath = configPath,
            CentralLogFileMode = mode, Message = "已讀取 IIS 設定（紀錄單位：" + ModeText(mode) + "）" };

        // 站台名稱對照表（即使紀錄是集中的也需要）
        foreach (var s in sites?.Elements("site") ?? Enumerable.Empty<XElement>())
        {
            var id = Long(s, "id");
            result.SiteNames[id] = (string?)s.Attribute("name") ?? $"站台 {id}";
        }

        // In central W3C mode, one source stands for every site and the method returns before any
        // per-site sources are built.
        if (string.Equals(mode, "CentralW3C", StringComparison.OrdinalIgnoreCase))
        {
            var cw = log?.Element("centralW3CLogFile");
            // The directory is expanded once; ResolveCentralDirectory then prefers its W3SVC
            // subfolder when one exists.
            var dir = expand(Attr(cw, "directory", DefaultLogDirectory));
            result.Sources.Add(new IisLogSource
            {
                Key = "central", SiteName = "（所有站台）", Mode = "CentralW3C",
                LogFormat = "W3C", ConfiguredDirectory = dir,
                Directory = ResolveCentralDirectory(dir),
                Period = Attr(cw, "period", "Daily"),
                TruncateSize = Long(cw, "truncateSize"),
                LocalTimeRollover = Bool(cw, "localTimeRollover", false),
                Enabled = Bool(cw, "enabled", true),
                LogTarget = "File", LogInUtf8 = utf8,
                LogExtFileFlags = Attr(cw, "logExtFileFlags", ""),
            });
            return result;
        }
        // Binary central logs get a problem recorded up front, so Validate sees a non-empty list
        // and only sets CanAnalyze to false.
        if (string.Equals(mode, "CentralBinary", StringComparison.OrdinalIgnoreCase))
        {
            var cb = log?.Element("centralBinaryLogFile");
            var s = new IisLogSource
            {
                Key = "central-binary", SiteName = "（所有站台）", Mode = "CentralBinary",
                LogFormat = "Binary",
                ConfiguredDirectory = expand(Attr(cb, "directory", DefaultLogDirectory)),
                Directory = expand(Attr(cb, "directory", DefaultLogDirectory)),
                LogInUtf8 = utf8,
            };
            s.Problems.Add("IIS 設定為「伺服器＋二進位格式」集中紀錄，非文字格式，無法分析");
            result.Sources.Add(s);
            return result;
        }

        // 每個站台各一份
        foreach (var s in sites?.Elements("site") ?? Enumerable.Empty<XElement>())
        {
            var id = Long(s, "id");
            var lf = s.Element("logFile");
            // Precedence is the site's logFile, then siteDefaults, then DefaultLogDirectory; a
            // site with id 3 and nothing set ends up with Directory = expanded default +
            // "\W3SVC3".
            var dir = expand(Attr(lf, "directory", Attr(siteDefaults, "directory", DefaultLogDirectory)));
            // The physical path comes from the root virtual directory of the root application, and
            // is "" when either is absent.
            var app = s.Elements("application").FirstOrDefault(a => (string?)a.Attribute("path") == "/");
            var vd = app?.Elements("virtualDirectory").FirstOrDefault(v => (string?)v.Attribute("path") == "/");
            var physical = vd?.Attribute("physicalPath")?.Value ?? "";
            // Each binding becomes "protocol:bindingInformation"; they are joined with a
            // full-width semicolon.
            var bindings = s.Element("bindings")
                ?.Elements("binding")
                .Select(b => (string?)b.Attribute("protocol") + ":" + (string?)b.Attribute("bindingInformation"))
                ?? Enumerable.Empty<string>();
            // A site's own customFields element replaces the one in siteDefaults rather than
            // merging with it; entries without a logFieldName are dropped.
            var custom = (lf?.Element("customFields") ?? siteDefaults?.Element("customFields"))
                ?.Elements("add").Select(a => (string?)a.Attribute("logFieldName") ?? "")
                   .Where(n => n.Length > 0).ToList()
                ?? new List<string>();
            result.Sources.Add(new IisLogSource
            {
                Key = $"site:{id}", SiteId = id,
                SiteName = (string?)s.Attribute("name") ?? $"站台 {id}",
                Bindings = string.Join("；", bindings),
                PhysicalPath = expand(physical),
                Mode = "Site",
                LogFormat = Attr(lf, "logFormat", Attr(siteDefaults, "logFormat", "W3C")),
                ConfiguredDirectory = dir,
                Directory = Path.Combine(dir, $"W3SVC{id}"),
                Period = Attr(lf, "period", Attr(siteDefaults, "period", "Daily")),
                TruncateSize = Long(lf, "truncateSize", Long(siteDefaults, "truncateSize")),
                LocalTimeRollover = Bool(lf, "localTimeRollover", Bool(siteDefaults, "localTimeRollover", false)),
                Enabled = Bool(lf, "enabled", Bool(siteDefaults, "enabled", true)),
                // 沒有設定時預設為 "File"
                LogTarget = Attr(lf, "logTargetW3C", Attr(siteDefaults, "logTargetW3C", "File")),
                LogInUtf8 = utf8,
                LogExtFileFlags = Attr(lf, "logExtFileFlags", Attr(siteDefaults, "logExtFileFlags", "")),
                CustomFields = custom,
            });
        }
        // This is reached only in Site mode, so an empty list here means the configuration has no
        // site elements.
        if (result.Sources.Count == 0)
            return WithMessage(result, "IIS 設定中沒有任何站台");
        return result;
    }

    /// <summary>使用者手動指定資料夾（通常他指到 W3SVC{id}）。</summary>
    public static IisLogSource Manual(string directory)
    {
        // The key is lowercased with trailing slashes trimmed, so "D:\Logs\W3SVC1\" and
        // "d:\logs\w3svc1" produce the same key.
        var src = new IisLogSource
        {
            Key = "dir:" + directory.TrimEnd('\\', '/').ToLowerInvariant(),
            SiteName = "手動指定", Mode = "Manual",
            ConfiguredDirectory = directory, Directory = directory,
        };
        Validate(src);
        return src;
    }

    /// <summary>
    /// Problems recorded earlier short-circuit the checks, so a second call on a failed source
    /// leaves its list unchanged. Configuration checks accumulate, and the folder checks run only
    /// when none of them failed.
    /// </summary>
    public static void Validate(IisLogSource s)
    {
        if (s.Problems.Count > 0) { s.CanAnalyze = false; return; }
        if (!s.Enabled) s.Problems.Add("此站台未啟用 IIS 紀錄");
        if (!string.Equals(s.LogFormat, "W3C", StringComparison.OrdinalIgnoreCase))
            s.Problems.Add("紀錄格式為 " + s.LogFormat + "，目前只支援 W3C（是否調整由管理者決定，這是 IIS 設定，不是網站程式）");
        // Any target containing "File" passes, case-insensitively, for example a combined value
        // that includes File.
        if (s.LogTarget.IndexOf("File", StringComparison.OrdinalIgnoreCase) < 0)
            s.Problems.Add("記錄事件目的地為「僅限 ETW」，沒有紀錄檔可分析");
        // EnumerateFiles searches only the top folder, so .log files in subfolders do not count.
        if (s.Problems.Count == 0 && !Directory.Exists(s.Directory))
            s.Problems.Add("找不到紀錄資料夾：" + s.Directory + "（站台可能還沒有任何請求）");
        else if (s.Problems.Count == 0 && !Directory.EnumerateFiles(s.Directory, "*.log").Any())
            s.Problems.Add("紀錄資料夾內沒有 .log 檔：" + s.Directory);
        s.CanAnalyze = s.Problems.Count == 0;
    }

    private static string ResolveCentralDirectory(string dir)
    {
        // 「伺服器（集中 W3C）」：有 {dir}\W3SVC 子資料夾就用它
        var sub = Path.Combine(dir, "W3SVC");
        // Any exception while probing counts as the subfolder being absent.
        try { if (Directory.Exists(sub)) return sub; } catch { /* 沒有權限也當作沒有 */ }
        return dir;
    }

    /// <summary>
    /// The match is case-sensitive, unlike Parse's mode checks, and any other value, including
    /// "Site", maps to the per-site text.
    /// </summary>
    public static string ModeText(string mode) => mode switch
    {
        "CentralW3C" => "伺服器（集中 W3C）",
        "CentralBinary" => "伺服器（集中二進位）",
        _ => "站台",
    };

    /// <summary>
    /// MaxSize uses integer division: 20971520 bytes gives 20 MB, 1500000 gives 1 MB, and sizes
    /// under 1 MiB show 0 MB; unknown periods are returned unchanged.
    /// </summary>
    public static string PeriodText(string period, long truncateSize) => period switch
    {
        "Hourly" => "每小時",
        "Daily" => "每日",
        "Weekly" => "每週",
        "Monthly" => "每月",
        "MaxSize" => truncateSize > 0 ? $"依大小（{truncateSize / 1024 / 1024:N0} MB）" : "不建立新檔",
        _ => period,
    };

    /// <summary>
    /// A missing element, a missing attribute or an empty value all yield the default.
    /// </summary>
    private static string Attr(XElement? e, string name, string def) =>
        (string?)e?.Attribute(name) is { Length: > 0 } v ? v : def;
    /// <summary>
    /// Only a missing attribute uses the default; any present value other than "true", including
    /// "1" or "", reads as false.
    /// </summary>
    private static bool Bool(XElement? e, string name, bool def)
    {
        var v = (string?)e?.Attribute(name);
        return v == null ? def : string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// A missing or unparsable value, such as "abc", gives the default.
    /// </summary>
    private static long Long(XElement? e, string name, long def = 0) =>
        long.TryParse((string?)e?.Attribute(name), out var v) ? v : def;
}
