/*
 * Checks that the backup, isolation and protected folder paths neither coincide nor nest, and
 * collects the problems into a PathValidationResult where errors block saving and warnings only
 * inform. Each check first passes its paths through Normalize, which records its own error and
 * returns null for a bad path, so later comparisons skip that path. Normalized paths are then
 * compared in pairs with Same and Under. ValidateCurrentSettings reads the stored paths and runs
 * ValidatePaths, and CheckAtStartup wraps that so the service logs conflicts but still starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using EvnoRio.Repositories;

namespace EvnoRio
{
    /// <summary>
    /// 路徑設定驗證結果。IsValid=false 時應拒絕儲存（fail-closed）；
    /// Warnings 僅供提示，不阻擋儲存。
    /// </summary>
    public sealed class PathValidationResult
    {
        public List<string> Errors { get; } = new();
        public List<string> Warnings { get; } = new();
        /// <summary>
        /// Only Errors decide validity, so a result holding just warnings still counts as valid.
        /// </summary>
        public bool IsValid => Errors.Count == 0;
        public string ErrorText => string.Join(Environment.NewLine, Errors);
        public string WarningText => string.Join(Environment.NewLine, Warnings);
    }

    /// <summary>
    /// 備份 / 隔離 / 保護資料夾的互斥性驗證。
    ///
    /// 背景：備份資料夾若位於保護資料夾內，備份會寫入受保護樹，
    /// 即時監控會把它當成異動；隔離資料夾位於保護資料夾內亦同。
    ///
    /// 路徑一律經 Path.GetFullPath 正規化並去除結尾分隔符，
    /// 比對用 StartsWith(path + DirectorySeparatorChar) 做真子路徑判斷（大小寫不敏感，
    /// 且不會誤判 "C:\PG" 為 "C:\PGExtra" 的父目錄）。
    /// </summary>
    public static class SettingValidator
    {
        /// <summary>完整設定驗證：備份 / 隔離 / 所有保護資料夾兩兩不可互為父子。</summary>
        public static PathValidationResult ValidatePaths(
            string backupPath,
            string isolationPath,
            IEnumerable<string> protectPaths)
        {
            var r = new PathValidationResult();
            // A blank path yields null with no error, while an invalid one yields null plus an
            // error already added to r.
            string backup = Normalize(backupPath, "備份資料夾", r);
            string isolation = Normalize(isolationPath, "隔離資料夾", r);

            // The warnings test the raw input, not the normalized value, so a malformed path gets
            // an error but no "not set" warning.
            if (string.IsNullOrWhiteSpace(backupPath))
                r.Warnings.Add("備份資料夾未設定：重建指紋時不會備份，遭竄改的檔案將無法從備份還原。");
            if (string.IsNullOrWhiteSpace(isolationPath))
                r.Warnings.Add("隔離資料夾未設定：將使用預設路徑 " + SafeDefaultIsolated() + "。");

            // 備份 vs 隔離：語意互斥
            if (backup != null && isolation != null)
            {
                // Equality is tested before nesting, and the else-if chain adds at most one error
                // for the pair. For example, backup C:\Data\Bak with isolation C:\Data matches
                // Under(backup, isolation).
                if (Same(backup, isolation))
                    r.Errors.Add("備份資料夾與隔離資料夾不可相同。");
                else if (Under(backup, isolation))
                    r.Errors.Add($"備份資料夾「{backup}」位於隔離資料夾「{isolation}」之內。");
                else if (Under(isolation, backup))
                    r.Errors.Add($"隔離資料夾「{isolation}」位於備份資料夾「{backup}」之內。");
            }

            var protects = new List<string>();
            // A null collection is treated as empty, and blank entries are skipped without any
            // error.
            foreach (var raw in protectPaths ?? System.Linq.Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var p = Normalize(raw, "保護資料夾", r);
                if (p != null) protects.Add(p);
            }

            // Each protected folder is compared with backup and with isolation. If backup or
            // isolation sits at or inside the protected folder, the monitoring conflict is
            // reported; otherwise the reverse nesting is reported.
            foreach (var p in protects)
            {
                if (backup != null)
                {
                    if (Same(backup, p) || Under(backup, p))
                        r.Errors.Add($"備份資料夾「{backup}」位於保護資料夾「{p}」之內，備份動作會被即時監控當成異動。");
                    else if (Under(p, backup))
                        r.Errors.Add($"保護資料夾「{p}」位於備份資料夾「{backup}」之內。");
                }
                if (isolation != null)
                {
                    if (Same(isolation, p) || Under(isolation, p))
                        r.Errors.Add($"隔離資料夾「{isolation}」位於保護資料夾「{p}」之內，隔離動作會被即時監控當成異動。");
                    else if (Under(p, isolation))
                        r.Errors.Add($"保護資料夾「{p}」位於隔離資料夾「{isolation}」之內。");
                }
            }

            return r;
        }

        /// <summary>
        /// 新增保護資料夾時的驗證：
        /// 1. 新路徑不可位於/包含備份或隔離資料夾
        /// 2. 新路徑不可位於/包含既有保護資料夾
        /// </summary>
        public static PathValidationResult ValidateProtectPath(
            string newProtectPath,
            string backupPath,
            string isolationPath,
            IEnumerable<string> existingProtectPaths)
        {
            var r = new PathValidationResult();
            string np = Normalize(newProtectPath, "保護資料夾", r);
            // Nothing can be compared without the new path, so the check returns early. A blank
            // input gets the "empty" error here, and any other null result already carries
            // Normalize's error.
            if (np == null)
            {
                if (string.IsNullOrWhiteSpace(newProtectPath))
                    r.Errors.Add("保護資料夾不可為空。");
                return r;
            }

            string backup = Normalize(backupPath, "備份資料夾", r);
            string isolation = Normalize(isolationPath, "隔離資料夾", r);

            if (backup != null)
            {
                // Both nesting directions are errors. Equal-or-inside is tested first, so an
                // identical path reports "inside backup".
                if (Same(np, backup) || Under(np, backup))
                    r.Errors.Add($"保護資料夾「{np}」位於備份資料夾「{backup}」之內。");
                else if (Under(backup, np))
                    r.Errors.Add($"備份資料夾「{backup}」位於保護資料夾「{np}」之內，備份動作會被即時監控當成異動。");
            }
            if (isolation != null)
            {
                if (Same(np, isolation) || Under(np, isolation))
                    r.Errors.Add($"保護資料夾「{np}」位於隔離資料夾「{isolation}」之內。");
                else if (Under(isolation, np))
                    r.Errors.Add($"隔離資料夾「{isolation}」位於保護資料夾「{np}」之內，隔離動作會被即時監控當成異動。");
            }

            foreach (var raw in existingProtectPaths ?? System.Linq.Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var ep = Normalize(raw, "保護資料夾", r);
                // A malformed stored entry still adds its Normalize error to r, so it can make the
                // new path's result invalid.
                if (ep == null) continue;
                // For example, a new path of C:\PG\Sub against an existing C:\PG fails Same, but
                // Under(np, ep) is true, so the nesting error is added.
                if (Same(np, ep))
                    r.Errors.Add($"保護資料夾「{np}」已存在。");
                else if (Under(np, ep) || Under(ep, np))
                    r.Errors.Add($"保護資料夾「{np}」與既有保護資料夾「{ep}」互為上下層目錄。");
            }

            return r;
        }

        /// <summary>讀取當前 DB 設定並做完整驗證（啟動檢核用）。</summary>
        public static PathValidationResult ValidateCurrentSettings()
        {
            var bir = new BasicInfoRepository();
            var info = bir.GetBasicInfo();

            System.Collections.Generic.List<string> protects;
            // The using declaration disposes the connection when the method returns, after the
            // query and validation have run.
            using var conn = EvnoRio.DataAccess.DatabaseFactory
                .CreateDatabaseProvider(Utility.DatabaseType, Utility.ConnectionString)
                .GetConnection();
            // Every Path value in FolderTable is read, with no filter.
            protects = Dapper.SqlMapper.Query<string>(
                conn, "SELECT Path FROM FolderTable").ToList();

            return ValidatePaths(info.BackupPath, info.IsolationPath, protects);
        }

        /// <summary>
        /// 服務啟動時做一次路徑衝突檢核；有錯誤就寫一筆 Event（Status=Fail），
        /// 讓「設定錯了但沒人發現」的情況至少在 Log 上可見。
        /// 服務仍照常啟動。
        /// </summary>
        public static void CheckAtStartup(string service)
        {
            try
            {
                // Any exception, whether from the database reads or from validation, falls to the
                // catch below, so startup continues either way.
                var result = ValidateCurrentSettings();
                if (!result.IsValid)
                {
                    // All error messages are joined with "；" into one event, so a single Fail
                    // entry is written per startup check.
                    ActionLogger.WriteInstant(
                        null,
                        service,
                        EvnoRio.Enum.ActionType.ConfigChange,
                        "Fail",
                        "PathValidation",
                        null,
                        "備份／隔離／保護資料夾設定有衝突（服務照常啟動，請於主程式修正）：" + string.Join("；", result.Errors),
                        "PathConflict");
                }
            }
            catch (Exception ex)
            {
                ActionLogger.SafeErrLog("啟動時路徑驗證失敗（" + service + "）：" + ex.Message);
            }
        }

        // ────────────────────────────── helpers ──────────────────────────────

        /// <summary>正規化路徑並做基本檢查；不合法時加入錯誤並回傳 null。</summary>
        private static string Normalize(string path, string label, PathValidationResult r)
        {
            // Blank is not an error here; each caller decides whether blank is a warning
            // (ValidatePaths) or an error (ValidateProtectPath).
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                var raw = path.Trim();
                // A relative path is rejected before GetFullPath, so it is never resolved against
                // the process's current directory.
                if (!System.IO.Path.IsPathRooted(raw))
                {
                    r.Errors.Add($"{label}「{raw}」必須是絕對路徑。");
                    return null;
                }
                if (raw.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
                {
                    r.Errors.Add($"{label}「{raw}」含有不允許的字元。");
                    return null;
                }
                // Trailing separators are trimmed so "C:\PG\" and "C:\PG" compare equal, and so
                // Under does not see a doubled separator. A root such as "C:\" becomes "C:", and
                // Under then tests the prefix "C:\".
                return System.IO.Path.GetFullPath(raw).TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar);
            }
            catch (Exception ex)
            {
                // Exceptions thrown by GetFullPath for unsupported forms become validation errors
                // that carry the exception message instead of propagating.
                r.Errors.Add($"{label}「{path}」不是有效路徑：{ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The ordinal case-insensitive comparison treats C:\PG and c:\pg as the same folder.
        /// </summary>
        private static bool Same(string a, string b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>child 是否為 parent 的真子路徑（含分隔符邊界，"C:\PG" 不是 "C:\PGExtra" 的父目錄）。</summary>
        private static bool Under(string child, string parent) =>
            child.StartsWith(parent + System.IO.Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// If PathHelper throws, a fixed fallback string is returned with %ProgramData% left
        /// unexpanded; it is used only in the warning text.
        /// </summary>
        private static string SafeDefaultIsolated()
        {
            try { return PathHelper.GetIsolatedPath(); }
            catch { return @"%ProgramData%\YDing\ZoneEye\IsoFolder"; }
        }
    }
}
