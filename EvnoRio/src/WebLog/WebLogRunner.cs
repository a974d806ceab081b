/*
 * Runs one monitoring round for a web log source and reports it as a WebLogRunOutcome, while
 * WebLogThrottle stretches the check interval when rounds keep hitting their budget. RunOnce
 * resolves the log source from the setting (a manual folder, or an IIS site by ID in per-site or
 * central mode) and skips with a deduplicated notice when it cannot. It then clears read state
 * that no longer matches the site or folder, reuses a cached WebSignalDetector until its
 * fingerprint key changes, and feeds entries to it through a callback passed to
 * WebLogProcessor.RunSource. Lag, counters and status are derived, the whole round goes to the
 * store in one SaveRound call, and stale findings are then tidied on a best-effort basis. The
 * runner keeps the detector, last entry time, lag flag and last skip reason between calls, so
 * successive rounds must go through the same instance for these to carry over.
 */
using System.Security.Cryptography;
using System.Text;
using EvnoRio.DbKeyword;

namespace EvnoRio.WebLog;

/// <summary>
/// 一輪檢查監控的結果。略過的一輪沒有執行（Ran=false），只帶狀態與訊息。
/// </summary>
public sealed class WebLogRunOutcome
{
    /// <summary>
    /// False when the round was skipped before reading any log; Skip and SiteMissing never set it,
    /// only the path that calls RunSource does.
    /// </summary>
    public bool Ran { get; set; }
    /// <summary>
    /// After a full round this is copied from the saved run's status; a skip sets it directly from
    /// the skip reason.
    /// </summary>
    public string Status { get; set; } = "OK";     // OK/Skipped/Warning/Alert/Error/SiteMissing
    public string Message { get; set; } = "";
    public string SiteName { get; set; } = "";
    /// <summary>
    /// On a skip this is set only the first time a reason occurs, so repeated skips leave it null;
    /// it also stays unset if SaveRound throws, because the exception propagates first.
    /// </summary>
    public WebLogCheckRun? Run { get; set; }        // 建立的紀錄
    public IisLogSource? Source { get; set; }
    // 完整性問題：告警（IsAlert）與資訊（其他）分開。
    public List<WebLogIntegrityIssue> IntegrityAlerts { get; } = [];
    public List<WebLogIntegrityIssue> InfoIssues { get; } = [];
    // 新增或增加的攻擊跡象（Delta 才是寫 WebAccessLogs 的量）。
    public List<WebFindingChange> Changes { get; } = [];
    // 設定變更與略過決定的通知。
    public List<WebLogNotice> Notices { get; } = [];
    public List<string> Warnings { get; } = [];      // 整理已消失的攻擊跡象失敗等（不影響紀錄狀態）
    public int FilesChecked { get; set; }
    public long ElapsedMs { get; set; }
    /// <summary>
    /// True when RunSource returned a non-null stop reason, i.e. the budget stopped reading and the
    /// next round continues from there.
    /// </summary>
    public bool Exhausted { get; set; }
    public bool LagWarningStarted { get; set; }      // 落後超過 60 分鐘：這一輪剛跨過門檻
    /// <summary>
    /// Set in the round where lag falls back under the threshold after a warning; this also happens
    /// when lag becomes 0 because detection was turned off or no bytes are pending.
    /// </summary>
    public bool LagRecovered { get; set; }
}

/// <summary>
/// 依負載調整檢查間隔：連續 3 輪用盡配額（取樣中斷）把倍數乘 2，直到間隔達 30 分鐘；
/// 拉長中連續 3 輪正常通過把倍數除 2（回到設定的間隔）。
/// </summary>
public sealed class WebLogThrottle
{
    public const int MaxIntervalMinutes = 30;
    public const int RoundsToChange = 3;

    /// <summary>
    /// Factor on the base interval; starts at 1 and is only doubled or halved, and halving only
    /// happens above 1, so it stays a power of two.
    /// </summary>
    public int Multiplier { get; private set; } = 1;
    private int _exhausted;     // 連續取樣中斷輪數
    private int _normal;        // 連續正常通過輪數

    /// <summary>回報這輪結果；回傳 (間隔已變更, 現在是拉長中)。exhausted = 這輪沒看到 IIS 紀錄結尾（被限制截斷）。</summary>
    public (bool Changed, bool Lengthened) Observe(bool exhausted, int baseMinutes)
    {
        // Exhausted round: the normal streak restarts, and on the third exhausted round in a row
        // the streak restarts and the multiplier doubles only while base times multiplier is under
        // 30. With base 10: three exhausted rounds give 2 (interval 20), three more give 4
        // (interval capped at 30), and later streaks report no change because 10×4 is not under
        // 30.
        if (exhausted)
        {
            _normal = 0;
            if (++_exhausted >= RoundsToChange)
            {
                _exhausted = 0;
                if (Math.Max(1, baseMinutes)*Multiplier < MaxIntervalMinutes)
                {
                    Multiplier *= 2;
                    return (true, true);
                }
            }
        }
        else
        {
            // Normal round: the exhausted streak restarts; the normal streak counts only while
            // lengthened (Multiplier > 1 is tested first, so at 1 it is never incremented), and
            // every third normal round halves the multiplier, e.g. 4 → 2 → 1 over six rounds.
            _exhausted = 0;
            if (Multiplier > 1 && ++_normal >= RoundsToChange)
            {
                _normal = 0;
                Multiplier /= 2;
                return (true, false);
            }
        }
        // Also reached when a streak of three completes but the cap blocks doubling; that streak
        // has still been reset.
        return (false, false);
    }

    /// <summary>
    /// Never shorter than the base and never over 30 unless the base itself is larger: base 10 with
    /// multiplier 4 gives 30, base 45 gives 45.
    /// </summary>
    public int IntervalMinutes(int baseMinutes) => Math.Max(baseMinutes, Math.Min(MaxIntervalMinutes, baseMinutes*Multiplier));
}

/// <summary>
/// 分析監控一輪的邏輯（不碰 Windows 服務／計時器本身，IWebLogStore 可以 mock）。
/// </summary>
public sealed class WebLogRunner
{
    /// <summary>
    /// Used as the Target of skip notices.
    /// </summary>
    public const string Target = "WebLogChecker";
    public const int ResolvedRetentionDays = 90;  // 已消失 90 天後把列刪掉
    public static readonly TimeSpan ResolveAfter = TimeSpan.FromHours(24);  // 超過 24 小時沒見到 → 自動 Resolved
    public static readonly TimeSpan LagWarnAfter = TimeSpan.FromMinutes(60);

    private readonly IWebLogStore _store;
    /// <summary>
    /// Defaults to IisLogConfigReader.Read; a test can inject a reader that returns fixed IIS
    /// configuration.
    /// </summary>
    private readonly Func<IisLogConfigResult> _readIis;

    public string? RuleSetText { get; set; }  // 目前規則集的顯示文字（寫進紀錄訊息）
    /// <summary>
    /// Cached detector, rebuilt when the key it was built from changes; set to null on a site
    /// switch, folder change, missing site, disabled detection or failed save so its accumulated
    /// state does not carry over.
    /// </summary>
    private WebSignalDetector? _detector;
    private string _detectorKey = "";
    /// <summary>
    /// Newest entry time carried across rounds, so a round that read no entries still measures lag
    /// from the previous one.
    /// </summary>
    private DateTime? _lastEntryUtc;    // 最近一筆紀錄的時間（輪與輪的持續紀錄）
    /// <summary>
    /// True from the round that started a lag warning until the round that reports recovery, so
    /// each event is reported once.
    /// </summary>
    private bool _lagWarned;
    /// <summary>
    /// Reason key of the last skip that wrote a notice and run record; reset to null once a site
    /// becomes analysable.
    /// </summary>
    private string? _lastSkipKey;       // 同一略過原因只記第一次

    public WebLogRunner(IWebLogStore store, Func<IisLogConfigResult>? readIis = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _readIis = readIis ?? (() => IisLogConfigReader.Read());
    }

    /// <summary>依目前設定決定這輪的上限（Saver 導向省資源）。</summary>
    public static WebLogBudget BudgetFor(WebLogSetting s) => s.IsSaver
        ? new WebLogBudget { MaxBytes = 25L << 20, MaxDuration = TimeSpan.FromSeconds(5), MaxCpu = TimeSpan.FromMilliseconds(1500) }
        : new WebLogBudget();

    /// <summary>
    /// Lowercase hex SHA-256 of site key, client IP, signal and rule name joined by newlines and
    /// lowercased first, so inputs differing only in letter case give the same key; the rule id
    /// does not take part.
    /// </summary>
    public static string FindingKey(string siteKey, WebFinding f)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(($"{siteKey}\n{f.ClientIp}\n{f.Signal}\n{f.RuleName}").ToLowerInvariant())))
            .ToLowerInvariant();

    /// <summary>
    /// 執行一輪（建立 WebLogCheckRun 紀錄 ＋ 攻擊跡象 ＋ 完整性警報）。
    /// nowUtc/budget 方便測試：可以指定「現在」和上限。
    /// </summary>
    public WebLogRunOutcome RunOnce(
        WebLogSetting setting, IReadOnlyList<AttackRule> rules, DateTime? nowUtc = null, WebLogBudget? budget = null)
    {
        // A fixed nowUtc pins the clock for tests; every local time written in this round derives
        // from this one instant.
        var nowUtcM = nowUtc ?? DateTime.UtcNow;
        var nowLocal = nowUtcM.ToLocalTime();
        var o = new WebLogRunOutcome();

        // Nothing to analyse when both checks are off; as with every skip, only the first in a row
        // is recorded (see Skip).
        if (!setting.IntegrityEnabled && !setting.AttackEnabled)
            return Skip(o, setting, "none", "Skipped", "未勾選「紀錄完整性檢查」與「攻擊跡象偵測」，不分析", nowLocal);

        // ── 判定要監控的日誌來源 ──
        var siteKey = (setting.SiteKey ?? "").Trim();
        // A blank or whitespace-only site key counts as not chosen.
        if (siteKey.Length == 0)
            return Skip(o, setting, "nosite", "Skipped", "尚未選擇要保護的站台，不分析", nowLocal);

        string? siteFilter = null;
        IisLogSource src;
        string siteName;
        // Manual keys read the given folder directly; the display name falls back to the source's
        // own name when none is stored.
        if (WebLogSetting.IsManualKey(siteKey))
        {
            if (string.IsNullOrWhiteSpace(setting.ManualDirectory))
                return Skip(o, setting, "nodir", "Skipped", "選擇了手動指定紀錄資料夾，但沒有填資料夾，不分析", nowLocal);
            src = IisLogConfigReader.Manual(setting.ManualDirectory.Trim());
            siteName = string.IsNullOrWhiteSpace(setting.SiteName) ? src.DisplayName : setting.SiteName!;
        }
        else if (WebLogSetting.TryParseSiteId(siteKey, out var siteId))
        {
            // IIS configuration is read afresh each round, so renamed, moved or removed sites
            // surface below. The reason key embeds the reader's message, so a different failure
            // text records a new skip.
            var iis = _readIis();
            if (!iis.IisFound || (iis.Sources.Count == 0 && iis.SiteNames.Count == 0))
                return Skip(o, setting, "iis:" + iis.Message, "Error", "無法讀取 IIS 設定：" + iis.Message, nowLocal);
            // Central logging in W3C or binary form means all sites share one log; otherwise each
            // site has its own source.
            bool central = string.Equals(iis.CentralLogFileMode, "CentralW3C", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(iis.CentralLogFileMode, "CentralBinary", StringComparison.OrdinalIgnoreCase);
            if (central)
            {
                // 集中紀錄：只有一個來源，以 s-sitename（W3SVC{站台 ID}）過濾站台。
                if (!iis.SiteNames.TryGetValue(siteId, out var name))
                    return SiteMissing(o, setting, siteId, nowLocal);
                // Central mode analyses the first listed source and keeps only entries whose
                // s-sitename is W3SVC plus the site ID, e.g. site 3 → W3SVC3.
                src = iis.Sources[0];
                siteName = name;
                siteFilter = $"W3SVC{siteId}";
            }
            else
            {
                // Per-site mode uses the source whose SiteId matches; none means the site no
                // longer exists.
                var found = System.Linq.Enumerable.FirstOrDefault(iis.Sources, x => x.SiteId == siteId);
                if (found == null) return SiteMissing(o, setting, siteId, nowLocal);
                src = found;
                siteName = src.SiteName;
            }
        }
        else
            return Skip(o, setting, "badkey", "Error", "站台設定無法辨識（" + siteKey + "），請重新選擇站台", nowLocal);

        o.Source = src;
        o.SiteName = siteName;
        // The source exists but reports problems; the problem list is part of the reason key, so a
        // changed list records a new skip.
        if (!src.CanAnalyze)
        {
            var probs = string.Join("；", src.Problems);
            return Skip(o, setting, "cannot:" + probs, "Skipped", $"站台「{siteName}」目前無法分析：{probs}", nowLocal, siteName);
        }
        _lastSkipKey = null;    // 恢復可分析 ⇒ 下次略過會再記錄
        // 換站台：清除其他站台的讀取進度與指紋狀態；發現與歷史紀錄保留。
        foreach (var staleKey in _store.GetStateSiteKeys().Where(
                     k => !string.Equals(k, siteKey, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            // Every stored state under another site key is cleared and gets its own notice. Keys
            // are compared ignoring case, so a case-only difference in the same key keeps its
            // state.
            _store.ClearSourceState(staleKey);
            o.Notices.Add(new WebLogNotice
            {
                Kind = "ConfigChange",
                Target = "WebLogSite",
                OldValue = staleKey,
                NewValue = siteKey,
                Message = "換站台：舊站台的讀取進度與指紋基準已清除（發現與歷史紀錄保留），新站台從檔尾開始、重新建立基準"
            });
            _detector = null;   // 偵測器的狀態才不會累積
        }

        // 紀錄資料夾或站台名稱變更：
        var dir = src.Directory;
        // Stored and current folders are compared ignoring case and trailing slashes, so C:\logs\
        // equals c:\logs; an empty stored folder is not treated as a change.
        var recorded = (setting.SiteDirectory ?? "").Trim();
        bool dirChanged = recorded.Length > 0
            && !string.Equals(recorded.TrimEnd('\\', '/'), dir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        // Name comparison is exact; a rename notice needs an IIS site with a previously stored
        // name, but any difference still updates the stored info below.
        bool nameChanged = !string.Equals(setting.SiteName ?? "", siteName, StringComparison.Ordinal);
        if (dirChanged)
        {
            _store.ClearSourceState(siteKey);   // 新資料夾從檔尾開始、重新建立基準
            _detector = null;
            o.Notices.Add(new WebLogNotice
            {
                Kind = "ConfigChange",
                Target = "WebLogSiteDirectory",
                OldValue = recorded,
                NewValue = dir,
                Message = "IIS 設定的紀錄資料夾已改變，自動改讀新資料夾（從檔尾開始、重新建立基準）"
            });
        }
        if (nameChanged && !string.IsNullOrEmpty(setting.SiteName) && !WebLogSetting.IsManualKey(siteKey))
        {
            o.Notices.Add(new WebLogNotice
            {
                Kind = "ConfigChange",
                Target = "WebLogSiteName",
                OldValue = setting.SiteName!,
                NewValue = siteName,
                Message = "IIS 中的站台名稱已改變（站台 ID 相同），自動更新"
            });
        }
        // Stores site info when something changed or no folder was stored yet, so the next round
        // compares against current values.
        if (dirChanged || nameChanged || recorded.Length == 0)
            _store.UpdateSiteInfo(siteKey, siteName, dir);

        // ── 攻擊跡象偵測器（站台、設定或規則變化時重建）──
        WebSignalDetector? det = null;
        if (setting.AttackEnabled)
        {
            var windows = _store.GetScanWindows();
            var ov = _store.GetRuleParameterOverrides();
            // The key covers site, options, rules, scan windows and overrides; while it matches,
            // the cached detector and its accumulated counts carry into this round.
            var key = DetectorKey(siteKey, setting, rules, windows, ov);
            if (_detector == null || key != _detectorKey)
            {
                _detector = new WebSignalDetector(rules, new WebSignalOptions
                {
                    UseForwardedFor = setting.UseForwardedFor,
                    Whitelist = WebLogSetting.SplitList(setting.Whitelist),
                    PathExclusions = WebLogSetting.SplitList(setting.PathExclusions),
                    ScanWindows = windows,
                    ParameterOverrides = ov
                }, siteKey);
                _detectorKey = key;
            }
            det = _detector;
        }
        else
            _detector = null;

        // ── 取樣處理 ──
        var st = _store.LoadSourceState(siteKey);
        // No stored state means the site is read for the first time, which BuildMessage reports; a
        // fresh state is created and saved with the round.
        bool firstRun = st == null;
        st ??= new WebLogSourceState();
        // A caller-supplied budget wins; otherwise Saver mode caps the round at 25 MB (25 << 20 =
        // 26,214,400 bytes), 5 s and 1.5 s CPU, and other modes use the budget's defaults.
        budget ??= BudgetFor(setting);
        long filtered = 0;
        bool noSiteField = false;
        DateTime? lastEntry = null;
        long requests = 0, notFound = 0, serverErrors = 0;
        Action<W3CEntry>? onEntry = null;
        // Without detection there is no callback, so request counters stay zero and are saved as
        // null.
        if (det != null)
        {
            // Runs inside RunSource for each parsed entry and mutates the locals above, which are
            // read after RunSource returns. With a site filter, other sites' entries only raise
            // the filtered count; entries without s-sitename cannot be told apart, so they are
            // analysed and flagged.
            onEntry = e =>
            {
                if (siteFilter != null)
                {
                    if (e.SiteName.Length == 0)
                        noSiteField = true;
                    else if (!string.Equals(e.SiteName, siteFilter, StringComparison.OrdinalIgnoreCase))
                    { filtered++; return; }
                }
                if (lastEntry == null || e.TimeUtc > lastEntry.Value) lastEntry = e.TimeUtc;
                requests++;
                // Only 404 counts as not found; 500 through 599 count as server errors.
                if (e.Status == 404) notFound++;
                else if (e.Status is >= 500 and <= 599) serverErrors++;
                det.Observe(e);
            };
        }
        var opts = new WebLogOptions
        {
            RetentionDays = Math.Max(0, setting.RetentionDays),
            IntegrityEnabled = setting.IntegrityEnabled
        };
        var r = WebLogProcessor.RunSource(src, st, budget, onEntry, opts, nowUtcM);
        o.Ran = true;
        o.FilesChecked = r.FilesChecked;
        o.Exhausted = r.StopReason != null;
        // Elapsed comes from the budget object RunSource ran with.
        o.ElapsedMs = (long)budget.Elapsed.TotalMilliseconds;
        // 落後：還有未讀的資料時，以最近讀到的紀錄時間與現在的差計算；沒有未讀的資料 ⇒ 落後 0。
        DateTime? lastEntryUtc = lastEntry ?? _lastEntryUtc;    // 這輪的檔案沒有紀錄的情況：延續前回讀到的時間
        if (lastEntry != null) _lastEntryUtc = lastEntry;
        long lagSec = 0;
        // Lag is measured only with detection on and bytes still pending, and clamps at 0 when
        // entries are newer than now. Example: last entry 10:00 UTC, now 11:05, bytes pending →
        // 3900 s, which crosses 3600 and starts a warning once.
        if (det != null && r.PendingBytes > 0 && lastEntryUtc != null)
            lagSec = Math.Max(0L, (long)(nowUtcM - lastEntryUtc.Value).TotalSeconds);
        // The flag lets warning start and recovery each be reported in a single round.
        if (lagSec >= (long)LagWarnAfter.TotalSeconds && !_lagWarned)
        {
            _lagWarned = true;
            o.LagWarningStarted = true;
        }
        else if (lagSec < (long)LagWarnAfter.TotalSeconds && _lagWarned)
        {
            _lagWarned = false;
            o.LagRecovered = true;
        }

        // 完整性問題分為告警與資訊：
        foreach (var i in r.Issues)
            (i.IsAlert ? o.IntegrityAlerts : o.InfoIssues).Add(i);

        // 攻擊跡象：這裡只做紀錄的寫入準備。
        if (det != null)
        {
            // Changes are taken from the detector before Prune runs on it with this round's clock.
            o.Changes.AddRange(det.TakeChanged());
            det.Prune(nowUtcM);
        }

        // 監控紀錄（每輪留下，確認監控有在運作）：
        var run = new WebLogCheckRun
        {
            SiteKey = siteKey,
            SiteName = siteName,
            StartTime = nowLocal,
            EndTime = nowLocal.AddMilliseconds(o.ElapsedMs),
            Lines = r.LinesRead,
            BytesRead = r.BytesRead,
            BytesHashed = r.BytesHashed,
            CpuMs = (long)budget.CpuUsed.TotalMilliseconds,
            Requests = det == null ? null : requests,
            NotFound = det == null ? null : notFound,
            ServerErrors = det == null ? null : serverErrors,
            LagSeconds = lagSec,
            Findings = o.Changes.Count,
            IntegrityAlerts = o.IntegrityAlerts.Count,
            StopReason = r.StopReason ?? "",
            Status = o.IntegrityAlerts.Count > 0 ? "Alert"
                   : o.InfoIssues.Any(i => i.Kind == WebLogIssueKind.ReadError) ? "Warning" : "OK",
            Message = Clip(BuildMessage(setting, src, r, det, o, firstRun, filtered, noSiteField, RuleSetText), 1000)
        };

        // ── 紀錄寫入（一次寫入：監控紀錄／攻擊跡象紀錄／檔案狀態） ──
        var record = new WebLogRoundRecord { SiteKey = siteKey, SourceState = st, Run = run };
        // The run above is Alert if any integrity alert exists, Warning if an info issue is a read
        // error, else OK. Each change yields an access-log row and a finding delta keyed by
        // FindingKey; both carry the increase (Delta) rather than a running total, with times
        // converted to local and samples clipped to 400 and 1000 characters.
        foreach (var change in o.Changes)
        {
            var f = change.Finding;
            record.AccessLogs.Add(new WebAccessLogEntry
            {
                SiteKey = siteKey,
                SiteName = siteName,
                ClientIp = f.ClientIp,
                Signal = f.Signal,
                RuleName = f.RuleName,
                Severity = f.Severity,
                Count = change.Delta,
                FirstTime = f.FirstUtc.ToLocalTime(),
                LastTime = f.LastUtc.ToLocalTime(),
                Sample = Clip(f.LastSample, 400),
                InScanWindow = f.InScanWindow,
                CreateDate = nowLocal
            });
            record.FindingDeltas.Add(new WebAccessFinding
            {
                FindingKey = FindingKey(siteKey, f),
                SiteKey = siteKey,
                SiteName = siteName,
                ClientIp = f.ClientIp,
                Signal = f.Signal,
                RuleId = f.RuleId,
                RuleName = f.RuleName,
                Severity = f.Severity,
                Count = change.Delta,
                FirstTime = f.FirstUtc.ToLocalTime(),
                LastTime = f.LastUtc.ToLocalTime(),
                Samples = Clip(string.Join("\n", f.Samples), 1000),
                InScanWindow = f.InScanWindow,
                Status = "Open"
            });
        }
        // Integrity alerts are stored as Unconfirmed, with the issue kind's name as text and
        // detail clipped to 1000 characters.
        foreach (var a in o.IntegrityAlerts)
            record.IntegrityAlerts.Add(new WebLogIntegrityAlert
            {
                SiteKey = siteKey,
                FileName = a.FileName,
                Kind = a.Kind.ToString(),
                Detail = Clip(a.Detail, 1000),
                DetectedAt = nowLocal,
                Status = "Unconfirmed"
            });
        // If saving fails, the detector has already handed over its changes, so it is dropped and
        // rebuilt next round; the exception reaches the caller and no outcome is returned.
        try
        {
            // One SaveRound call writes run, access logs, finding deltas, integrity alerts and
            // source state together and returns the run id.
            run.RunId = _store.SaveRound(record);
        }
        catch
        {
            // 寫入失敗：偵測器狀態已前進，下一輪重建。
            _detector = null;
            throw;  // 讓呼叫端記錄
        }
        o.Run = run;
        // The outcome takes status and message from the saved run.
        o.Status = run.Status;
        o.Message = run.Message;

        // 超過 24 小時沒再出現 → Resolved；已解決超過 90 天 → 刪除。
        try
        {
            // Runs after the round is saved, and failures only add a warning, so the round's
            // status never changes here. Findings unseen for 24 hours become resolved; those
            // resolved over 90 days ago are deleted.
            _store.ResolveStaleFindings(nowLocal - ResolveAfter, nowLocal);
            _store.PurgeResolvedFindings(nowLocal.AddDays(-ResolvedRetentionDays));
        }
        catch (Exception ex)
        {
            o.Warnings.Add("整理已消失的攻擊跡象失敗：" + ex.Message);
        }

        return o;
    }

    /// <summary>
    /// Rules are sorted by id, parameters and overrides by key, and numbers use invariant culture,
    /// so the same inputs give the same string whatever the list order or locale; scan windows keep
    /// the store's order.
    /// </summary>
    private static string DetectorKey(
        string siteKey, WebLogSetting s, IReadOnlyList<AttackRule> rules,
        IReadOnlyList<WebLogScanWindow> windows, IReadOnlyDictionary<string, double>? overrides = null)
    {
        var sb = new StringBuilder(siteKey).Append('|').Append(s.UseForwardedFor)
            .Append('|').Append(s.Whitelist).Append('|').Append(s.PathExclusions);
        foreach (var r in rules.OrderBy(x => x.Id, StringComparer.Ordinal))
        {
            sb.Append('|').Append(r.Id).Append(':').Append(r.Severity)
              .Append(':').Append(r.Patterns.Count).Append(':').Append(r.Prefilters.Count)
              .Append(':').Append(r.SourceVersion);
            // 規則參數會改變判定，也放進指紋
            foreach (var p in r.Parameters.OrderBy(x => x.Key, StringComparer.Ordinal))
                sb.Append(',').Append(p.Key).Append('=').Append(p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        foreach (var w in windows)
            sb.Append("|w").Append(w.Id).Append(w.StartTime.Ticks).Append(w.EndTime.Ticks).Append(w.Ips);
        // 參數覆寫也加入指紋（變更後偵測器重建）
        foreach (var ov in (overrides ?? new Dictionary<string, double>()).OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            sb.Append("|p").Append(ov.Key).Append('=').Append(ov.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>
    /// Parts are joined with "；": first-run note, integrity and detection summaries, central-log
    /// notes, missing fields, up to five alerts and five info issues, stop reason and parse errors.
    /// The caller clips the result to 1000 characters.
    /// </summary>
    private static string BuildMessage(
        WebLogSetting setting, IisLogSource src, WebLogRoundResult r, WebSignalDetector? det, WebLogRunOutcome o,
        bool firstRun, long filtered, bool noSiteField, string? ruleSetText = null)
    {
        var msg = new List<string>();
        if (firstRun)
            msg.Add("第一次分析此站台：攻擊跡象從目前檔尾開始（不回頭分析歷史），完整性從現有內容建立基準");
        // Archived and verified counts appear only when non-zero; with no alerts the integrity
        // part ends with a normal note.
        msg.Add(setting.IntegrityEnabled
            ? $"完整性：檢查 {r.FilesChecked} 個檔"
              + (r.FilesArchived > 0 ? $"、封存 {r.FilesArchived}" : "")
              + (r.FilesVerified > 0 ? $"、複驗 {r.FilesVerified}" : "")
              + (o.IntegrityAlerts.Count > 0 ? $"、告警 {o.IntegrityAlerts.Count}" : "、正常")
            : "完整性檢查：未啟用");
        msg.Add(det == null ? "攻擊跡象偵測：未啟用"
                            : $"攻擊跡象：分析 {r.Entries:N0} 筆、新增或增加 {o.Changes.Count} 項（網站規則 {det.ActiveRuleCount} 條，{ruleSetText ?? "v2.3.0"}）");
        if (filtered > 0)
            msg.Add($"集中紀錄：略過其他站台 {filtered:N0} 筆");
        if (noSiteField)
            msg.Add("集中紀錄沒有 s-sitename 欄位，無法區分站台，分析全部站台的請求");
        if (r.MissingFields.Count > 0)
            msg.Add("紀錄缺少欄位：" + string.Join("、", r.MissingFields));
        foreach (var i in o.IntegrityAlerts.Take(5))
            msg.Add($"{i.FileName}：{i.KindText}（{i.Detail}）");
        foreach (var i in o.InfoIssues.Take(5))
            msg.Add($"{(i.FileName.Length > 0 ? i.FileName + "：" : "")}{i.KindText}（{i.Detail}）");
        if (r.StopReason != null) msg.Add(r.StopReason + "，下一輪接續");
        if (r.ParseErrors > 0)
            msg.Add($"無法解析 {r.ParseErrors:N0} 行");
        return string.Join("；", msg);
    }

    /// <summary>
    /// 略過這一輪：狀態與訊息寫入結果；同一原因只在第一次留下通知（目標 WebLogChecker）與監控紀錄。
    /// </summary>
    private WebLogRunOutcome Skip(
        WebLogRunOutcome o, WebLogSetting setting, string reasonKey, string status, string message, DateTime nowLocal, string? siteName = null)
    {
        // Status and message are set on every call, but the notice and run record are written only
        // when the reason key differs from the last one: three rounds in a row with no site write
        // one record, and a later change of reason writes again.
        o.Status = status;
        o.Message = message;
        if (_lastSkipKey == reasonKey) return o;   // 第 2 次以上 =  上次已經記錄
        _lastSkipKey = reasonKey;
        o.Notices.Add(new WebLogNotice
        {
            Kind = "Decision",
            Target = Target,
            Message = message,
            Result = status == "Skipped" ? "Skip" : "Fail"
        });
        var run = new WebLogCheckRun
        {
            SiteKey = setting.SiteKey ?? "",
            SiteName = siteName ?? setting.SiteName ?? "",
            StartTime = nowLocal,
            EndTime = nowLocal,
            Status = status,
            Message = Clip(message, 1000)
        };
        // The skip run has equal start and end times and no counters; only this record is saved,
        // without source state.
        run.RunId = _store.SaveRound(new WebLogRoundRecord { SiteKey = run.SiteKey, Run = run });
        o.Run = run;
        return o;
    }

    // 選擇的站台已不存在：停止分析，偵測器下次重建。
    private WebLogRunOutcome SiteMissing(
        WebLogRunOutcome o, WebLogSetting setting, long siteId, DateTime nowLocal)
    {
        // Dropping the detector makes the next analysable round start detection afresh; the site
        // ID in the reason key means a different missing site records again.
        _detector = null;
        return Skip(o, setting, "missing:" + siteId, "SiteMissing",
            $"選擇的站台（{setting.SiteName}，站台 ID {siteId}）已不存在於 IIS 設定，已停止分析，請重新選擇站台", nowLocal);
    }

    /// <summary>
    /// Null or empty gives ""; longer text keeps max − 1 characters plus an ellipsis, so the result
    /// is exactly max long, e.g. 1200 characters with max 1000 → 999 + "…".
    /// </summary>
    private static string Clip(string? s, int max)
        => string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s[..(max - 1)] + "…");
}
