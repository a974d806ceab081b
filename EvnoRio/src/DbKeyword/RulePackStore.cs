/*
 * Checks, installs and loads signed rule pack files. Inspect reads a candidate file and passes its
 * bytes to InspectBytes. Install reruns InspectBytes on the same bytes, makes them the current
 * file, records them and clears the cache. At startup both catalog loaders go through LoadPack,
 * which yields either a verified pack or a status explaining the fallback to built-in rules.
 * Static cache fields sit under one lock and are keyed by the file's SHA-256, so repeated loads
 * can skip re-parsing and re-merging.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using MELNERIO.Security.RulePack;
using EvnoRio.Enum;
using EvnoRio.Licensing;
using EvnoRio.Repositories;

namespace EvnoRio.DbKeyword;

/// <summary>
/// 離線規則更新檔（.ydsr）的儲存與啟用。
///
/// 啟用流程：驗簽（RulePackReader.Production；壞簽直接拒絕、絕不啟用）→ 版本只能往上跳
///   → 複製到 .\RulePacks\current.ydsr（舊的備份成 previous.ydsr，資料夾限制權限）→ 寫登記表與組態變更紀錄。
/// 啟動時依登記表載入；檔案 SHA-256 與登記表不符時只用內建規則。
///
/// 「啟用是否生效」啟動時依目前授權決定一次；授權切換須重啟服務。
/// </summary>
public static class RulePackStore
{
    public const string ProductName = "ZoneEye";
    /// <summary>
    /// Target name on every config-change and rejection entry this class logs.
    /// </summary>
    public const string ConfigTarget = "DbKeyword.MelnerioRulePack";

    /// <summary>
    /// Guards the four cache fields, and every read and write of them happens under it. _cacheSha
    /// names the file hash the other three were built from; null means nothing is cached.
    /// </summary>
    private static readonly object CacheLock = new();
    private static string? _cacheSha;
    private static IReadOnlyList<AttackRule>? _cacheCatalog;
    private static RulePack? _cachePack;
    private static EvnoRio.WebLog.WebRuleCatalog? _cacheWeb;

    /// <summary>規則更新檔資料夾（資料目錄上一層的 RulePacks）。</summary>
    public static string FolderPath =>
        Path.Combine(Directory.GetParent(PathHelper.GetDataPath())!.FullName, "RulePacks");

    public static string CurrentPath => Path.Combine(FolderPath, "current.ydsr");
    /// <summary>
    /// Receives a copy of the replaced current file on each install; nothing here reads it back.
    /// </summary>
    public static string PreviousPath => Path.Combine(FolderPath, "previous.ydsr");

    /// <summary>產品版本（取自組件版本）。</summary>
    public static Version ProductVersion => typeof(RulePackStore).Assembly.GetName().Version ?? new Version(0, 0);

    // ---------------- ① 檢視（不落地） ----------------

    /// <summary>
    /// 檢視單一檔案：驗簽＋授權可用性＋版本關係。（檔案大小／授權關卡在驗簽前。）
    /// </summary>
    public static RulePackInspection Inspect(string path, LicenseInfo license, MelnerioRulePackRepository repo)
    {
        // Each RulePackImportException from the license gate, file access or InspectBytes is
        // logged once below and rethrown unchanged.
        try
        {
            if (!LicenseFeatures.RulePackEnabled(license))
                throw new RulePackImportException(
                    "規則更新為訂閱方案功能，目前授權為「" + LicenseFeatures.LicenseKindText(license) + "」，無法匯入。");

            byte[] bytes;
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) throw new RulePackImportException("找不到檔案。");
                // The size is checked before the file is read into memory. The cap is 2,097,152
                // bytes, so a file one byte larger is rejected.
                if (fi.Length > 2 * 1024 * 1024) throw new RulePackImportException("檔案超過 2 MB 上限，不是有效的規則更新檔。");
                bytes = File.ReadAllBytes(path);
            }
            catch (IOException ex)
            {
                throw new RulePackImportException("無法讀取檔案：" + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new RulePackImportException("無法讀取檔案：" + ex.Message);
            }

            // The checked bytes travel in the inspection, so Install works on exactly these bytes
            // instead of rereading the path.
            return InspectBytes(bytes, repo);
        }
        catch (RulePackImportException ex)
        {
            // Logs only the file name, not the full path.
            ActionLogger.WriteInstant(
                null, Logger.Service, ActionType.ConfigChange,
                ActionResult.Fail, ConfigTarget, null,
                "匯入規則更新檔被拒絕（" + Path.GetFileName(path) + "）：" + ex.Message, null);
            throw;
        }
    }

    private static RulePackInspection InspectBytes(byte[] bytes, MelnerioRulePackRepository repo)
    {
        RulePack pack;
        try
        {
            // Signature verification happens in this read; its RulePackException is rewrapped with
            // the same message.
            pack = RulePackReader.Production.Read(bytes);
        }
        catch (RulePackException ex)
        {
            throw new RulePackImportException(ex.Message);
        }

        if (!pack.IsProductVersionSupported(ProductName, ProductVersion))
        {
            pack.Header.MinProductVersion.TryGetValue(ProductName, out var need);
            throw new RulePackImportException(
                $"此規則更新檔需要 {ProductName} {need} 以上，目前為 {ProductVersion.ToString(3)}，請先更新程式。");
        }

        var current = repo.GetCurrent();
        // Upgrade only: an incoming version equal to or below the installed one is refused. If the
        // stored version does not parse, this comparison is skipped.
        if (current != null && RulePackVersion.TryParse(current.Version, out var cur) && pack.Version <= cur)
            throw new RulePackImportException(
                $"此規則更新檔的版本 {pack.Header.Version} 不高於已安裝的 {current.Version}，不能匯入（版本只能往上）。");

        var mine = pack.RulesForDomain("db-content");
        var webRules = pack.Rules.Where(r => RulePackValidator.IsWebDomain(r.Domain)).ToList();
        // Actions are matched by Is, which trims and ignores case, so a null action counts in none
        // of the totals. OtherDomainCount is the rest: 10 rules with 6 db-content and 3 web give
        // 1.
        return new RulePackInspection
        {
            FileBytes = bytes,
            Pack = pack,
            InstalledVersion = current?.Version,
            AddCount = mine.Count(r => Is(r, "add")),
            UpdateCount = mine.Count(r => Is(r, "update")),
            RetireCount = mine.Count(r => Is(r, "retire")),
            WebAddCount = webRules.Count(r => Is(r, "add")),
            WebUpdateCount = webRules.Count(r => Is(r, "update")),
            WebRetireCount = webRules.Count(r => Is(r, "retire")),
            OtherDomainCount = pack.Rules.Count - mine.Count - webRules.Count,
        };
    }

    // ---------------- ② 啟用（匯入） ----------------

    public static void Install(RulePackInspection inspection, LicenseInfo license, MelnerioRulePackRepository repo)
    {
        if (!LicenseFeatures.RulePackEnabled(license))
            throw new RulePackImportException("規則更新為訂閱方案功能，無法匯入。");

        // 落地前再驗一次：inspection 可能是舊的
        var fresh = InspectBytes(inspection.FileBytes, repo);
        var pack = fresh.Pack;
        var previousRecord = repo.GetCurrent();

        // The folder is created and restricted before any pack bytes land in it; a failed
        // restriction is only logged.
        Directory.CreateDirectory(FolderPath);
        TryRestrictFolder(FolderPath);

        var tmp = Path.Combine(FolderPath, "importing.tmp");
        // Writing to a temp file first leaves current.ydsr untouched if the write fails. The old
        // current file is copied to previous before the move replaces it.
        File.WriteAllBytes(tmp, fresh.FileBytes);

        if (File.Exists(CurrentPath))
            File.Copy(CurrentPath, PreviousPath, overwrite: true);
        File.Move(tmp, CurrentPath, overwrite: true);

        // LoadPack later compares the file's computed hash with this Sha256, ignoring case, and
        // uses the pack only if they match.
        repo.SetCurrent(new MelnerioRulePackRecord
        {
            PackId = pack.Header.PackId,
            Version = pack.Header.Version,
            IssuedAt = pack.Header.IssuedAt.ToString("yyyy-MM-dd HH:mm:sszzz"),
            ImportedAt = DateTime.Now,
            ImportedBy = ActionLogger.CurrentOperator,
            RuleCount = pack.Rules.Count,
            Sha256 = pack.Sha256,
            Note = pack.Header.Note,
        });

        // 組態變更紀錄（摘要不含檔案路徑）
        ActionLogger.WriteConfigChange(ConfigTarget,
            previousRecord?.PackId ?? "（未安裝）",
            pack.Header.PackId,
            $"新增 {fresh.AddCount}、修改 {fresh.UpdateCount}、下架 {fresh.RetireCount}" +
            (fresh.WebCount > 0 ? $"；網站規則新增 {fresh.WebAddCount}、修改 {fresh.WebUpdateCount}、下架 {fresh.WebRetireCount}" : "") +
            "；SHA-256 " + pack.Sha256);

        // Drops the cached pack and catalogs so nothing built from the earlier file is reused.
        InvalidateCache();
    }

    // ---------------- ③ 啟動靜默載入 ----------------

    /// <summary>
    /// 啟動時決定 db-content 目錄（只做一次；授權切換須重啟服務）。
    /// 回傳 (目錄, 狀態)；沒有可用時目錄退回內建。重用 SHA-256 快取（雜湊比對不變就不重解析）。
    /// </summary>
    public static (IReadOnlyList<AttackRule> Catalog, RulePackStatus Status) LoadCatalog(
        LicenseInfo license, MelnerioRulePackRepository repo)
    {
        // The chosen list, built-in or merged, becomes the global set before it is returned.
        var (catalog, status) = LoadCore(license, repo);
        AttackRuleSet.SetCurrent(catalog); // 只動 db-content；其他分類工具照舊
        return (catalog, status);
    }

    /// <summary>網站規則目錄；沒有可用的規則更新檔時只用內建規則。</summary>
    public static EvnoRio.WebLog.WebRuleCatalog LoadWebCatalog(LicenseInfo license, MelnerioRulePackRepository repo)
    {
        var (pack, sha, status) = LoadPack(license, repo);
        if (pack == null)
            return EvnoRio.WebLog.WebRuleCatalog.BuiltinOnly(status);
        // Reused only when the cached web catalog was built for this same file hash.
        lock (CacheLock)
            if (_cacheSha == sha && _cacheWeb != null)
                return _cacheWeb;

        var web = EvnoRio.WebLog.WebRuleCatalog.Build(pack.Rules, pack.Header.Version, status);
        // The catalog was built outside the lock. It is stored only if the cache still holds this
        // hash; otherwise it is just returned.
        lock (CacheLock)
            if (_cacheSha == sha) _cacheWeb = web;
        return web;
    }

    private static (IReadOnlyList<AttackRule> Catalog, RulePackStatus Status) LoadCore(
        LicenseInfo license, MelnerioRulePackRepository repo)
    {
        var (pack, sha, status) = LoadPack(license, repo);
        if (pack == null)
            return (BuiltinAttackRules.All, status);

        // A matching hash with a cached catalog skips the merge below.
        lock (CacheLock)
            if (_cacheSha == sha && _cacheCatalog != null)
                return (_cacheCatalog, status);

        var catalog = AttackRuleSet.Merge(BuiltinAttackRules.All, pack.RulesForDomain("db-content"), pack.Header.Version);
        lock (CacheLock)
            if (_cacheSha == sha) _cacheCatalog = catalog; // 已被 InvalidateCache 作廢就不回寫
        return (catalog, status);
    }

    /// <summary>
    /// 讀登記表 → 授權把關 → SHA 比對 → 驗簽（Production）→ 版本檢查。
    /// pack 為 null 表示「走內建」，status 寫清楚原因。
    /// </summary>
    private static (RulePack? Pack, string? Sha, RulePackStatus Status) LoadPack(
        LicenseInfo license, MelnerioRulePackRepository repo)
    {
        MelnerioRulePackRecord? rec;
        // Any failure reading the record yields Invalid instead of throwing, so startup still gets
        // the built-in rules.
        try { rec = repo.GetCurrent(); }
        catch (Exception ex) { return (null, null, new RulePackStatus { State = RulePackState.Invalid, Message = "讀取規則更新紀錄失敗：" + ex.Message }); }
        if (rec == null)   // 沒匯入過
            return (null, null, new RulePackStatus { State = RulePackState.None, Message = "未匯入規則更新檔" });

        // Each later status copies the record's id, version, issue time and rule count, so every
        // outcome names its pack.
        RulePackStatus S(RulePackState st, string msg) => new()
        {
            State = st, PackId = rec.PackId, Version = rec.Version, IssuedAt = rec.IssuedAt,
            RuleCount = rec.RuleCount, Message = msg,
        };

        // Because the record is read first, a non-subscribed status still shows the installed
        // version.
        if (!LicenseFeatures.RulePackEnabled(license))
            return (null, null, S(RulePackState.NotSubscribed,
                $"授權非訂閱（{LicenseFeatures.LicenseKindText(license)}），規則更新檔（版本 {rec.Version}）暫停使用，只用內建規則"));
        byte[] b;
        try
        {
            // A record without its file is reported as Invalid, not None.
            if (!File.Exists(CurrentPath))
                return (null, null, S(RulePackState.Invalid, "規則更新檔（版本 " + rec.Version + "）不存在，只用內建規則"));
            b = File.ReadAllBytes(CurrentPath);
        }
        catch (Exception ex)
        {
            return (null, null, S(RulePackState.Invalid, "讀取規則更新檔失敗，只用內建規則：" + ex.Message));
        }

        // The bytes on disk must hash to the value recorded at install; an edited or swapped file
        // stops here before parsing.
        var sha = RulePackReader.ComputeSha256(b);
        if (!string.Equals(sha, rec.Sha256, StringComparison.OrdinalIgnoreCase))
            return (null, null, S(RulePackState.Invalid, "規則更新檔與匯入時的紀錄不符（可能被替換），只用內建規則"));
        // On a cache hit the signature and product-version checks are not repeated.
        lock (CacheLock)
            if (_cacheSha == sha && _cachePack != null)
                return (_cachePack, sha, S(RulePackState.Active, "規則更新檔 " + rec.PackId + " 使用中"));
        RulePack p;
        // On a miss the signature is verified again before the pack is used.
        try { p = RulePackReader.Production.Read(b); }
        catch (RulePackException ex)
        { return (null, null, S(RulePackState.Invalid, "規則更新檔驗證失敗，只用內建規則：" + ex.Message)); }
        // Rechecked because the running assembly version can differ from the one at install; the
        // upgrade-only comparison is not repeated at load.
        if (!p.IsProductVersionSupported(ProductName, ProductVersion))
            return (null, null, S(RulePackState.Invalid, "規則更新檔（版本 " + rec.Version + "）不適用目前程式版本，只用內建規則"));
        // A new hash replaces the cached pack and drops both derived catalogs, so they are rebuilt
        // from this pack.
        lock (CacheLock)
        {
            _cacheSha = sha;
            _cachePack = p;
            _cacheCatalog = null;
            _cacheWeb = null;
        }

        return (p, sha, S(RulePackState.Active, "規則更新檔 " + rec.PackId + " 使用中"));
    }

    // ---------------- 快取作廢（只作廢本程序內的快取） ----------------

    public static void InvalidateCache()
    {
        // With the hash nulled, builds already in progress in LoadCore and LoadWebCatalog skip
        // storing their results.
        lock (CacheLock)
        {
            _cacheSha = null;
            _cacheCatalog = null;
            _cachePack = null;
            _cacheWeb = null;
        }
    }

    // ---------------- 其他 ----------------

    private static bool Is(RulePackRule r, string action) =>
        string.Equals(r.Action?.Trim(), action, StringComparison.OrdinalIgnoreCase);

    private static void TryRestrictFolder(string folder)
    {
        if (!OperatingSystem.IsWindows()) return;
        // ACL errors are logged and swallowed, so restricting the folder never aborts an install.
        try { RestrictFolderWindows(folder); }
        catch (Exception ex) { Logger.ErrLog("設定規則更新檔資料夾權限失敗：" + ex.Message, "RulePackStore"); }
    }

    [SupportedOSPlatform("windows")]
    private static void RestrictFolderWindows(string folder)
    {
        // 不繼承父層 ACL：只留 SYSTEM/Administrators。
        var acl = new System.Security.AccessControl.DirectorySecurity();
        // Turning protection on with preserve false disables inheritance and discards inherited
        // entries, leaving only the rules added below.
        acl.SetAccessRuleProtection(true, false);
        // Container and object inherit flags pass each full-control grant to files and subfolders
        // created inside.
        foreach (var sid in new[]
                 {
                     new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                     new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                 })
        { acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow)); }
        new DirectoryInfo(folder).SetAccessControl(acl);
    }
}
