/*
 * File helpers for backups: hashing, turning paths into file-name strings, clearing read-only
 * flags, copying a site tree while building a structure list, and zipping or unzipping backup
 * folders with a password. CopyDirectoryAndGetStructure walks the tree through CopyTree, skipping
 * excluded entries and recording failures in CopyStats instead of stopping. ZipDirectory takes its
 * password from ZipPassword.Current and records the finished zip in BackupIntegrity.
 * UnZipDirectory tries each ZipPassword candidate in turn. Both zip methods run inside an
 * ActionLogger scope that receives counts, messages and failures.
 */
using System.Security.Cryptography;
using System.Text;
using EvnoRio.Enum;
using ICSharpCode.SharpZipLib.Zip;

namespace EvnoRio;

public partial class Utility
{
    /// <summary>備份複製統計：Failed（＝Skipped）為無法讀取／複製而未進備份的項目（含原因）。</summary>
    public class CopyStats
    {
        /// <summary>
        /// FailedSummary shows the first five entries; with seven failures it appends "…等 7 項".
        /// </summary>
        public List<string> Failed { get; } = new List<string>();
        /// <summary>
        /// An alias of Failed, not a separate list, so adding to either adds to both.
        /// </summary>
        public List<string> Skipped => Failed;
        public int Copied { get; set; }
        /// <summary>
        /// Counts entries dropped by the exclusion policy. An excluded folder counts once, and its
        /// contents are never visited.
        /// </summary>
        public int SkippedExcluded { get; set; }

        /// <summary>前 5 項（以「；」分隔），超過時註明總數。</summary>
        public string FailedSummary() =>
            string.Join("；", Failed.Take(5)) + (Failed.Count > 5 ? $"…等 {Failed.Count} 項" : "");
    }

    /// <summary>檔案內容的 SHA-256（小寫 hex）。</summary>
    public static string HashFile(string path)
    {
        // FileShare.ReadWrite lets the hash be taken while another process still has the file open
        // for writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexStringLower(SHA256.HashData(fs));
    }

    /// <summary>字串（結構清單）的 SHA-256（小寫 hex）。</summary>
    public static string HashString(string text) => HashDataWithSHA256(text);

    /// <summary>把路徑轉成可當檔名的字串：Windows 與本機不允許的檔名字元一律換成 _。</summary>
    public static string GetValidFileName(string name)
    {
        // Adds the Windows-invalid characters explicitly, so the result is the same on platforms
        // whose own list is shorter. Example: "C:\site\a.txt" becomes "C__site_a.txt".
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|"));
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>清除資料夾（含本身）底下所有檔案與資料夾的唯讀屬性，讓遞迴刪除不會失敗。</summary>
    public static void ClearReadOnlyAttributesRecursively(string path)
    {
        var root = new DirectoryInfo(path);
        // Append(root) adds the top folder itself after all its descendants.
        foreach (var item in root.GetFileSystemInfos("*", SearchOption.AllDirectories).Append(root))
        {
            if ((item.Attributes & FileAttributes.ReadOnly) != 0)
                item.Attributes &= ~FileAttributes.ReadOnly;
        }
    }

    /// <summary>
    /// Builds a fresh ExclusionPolicy from scanData on each call.
    /// </summary>
    public bool IsExcludedFile(ScanData scanData, string filePath) =>
        ExclusionPolicy.From(scanData).IsExcluded(filePath);

    /// <summary>依 ScanData 的排除清單建置備份目錄並產生結構清單（見 ExclusionPolicy 版本）。</summary>
    public static CopyStats CopyDirectoryAndGetStructure(string sourceDir, string targetDir, ScanData scanData,
        ref StringBuilder folderStructure) =>
        CopyDirectoryAndGetStructure(sourceDir, targetDir, ExclusionPolicy.From(scanData), ref folderStructure);

    /// <summary>
    /// 把 sourceDir 複製到 targetDir（覆寫同名檔），略過排除規則命中的項目；每個複製的資料夾與檔案
    /// 以「,相對路徑」附加到 folderStructure（名稱排序，供結構雜湊）。無法讀取／複製的項目記入 Failed 後繼續。
    /// </summary>
    public static CopyStats CopyDirectoryAndGetStructure(string sourceDir, string targetDir, ExclusionPolicy policy,
        ref StringBuilder folderStructure)
    {
        var stats = new CopyStats();
        // A null builder is replaced with a new one, and because it is passed by ref, the caller
        // receives it.
        folderStructure ??= new StringBuilder();
        // Trailing separators are trimmed so that root.Length + 1 in CopyTree skips exactly one
        // separator. Example: "D:\site\" becomes "D:\site", and "D:\site\a\b.txt" then gives
        // "a\b.txt".
        string root = Path.GetFullPath(sourceDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        CopyTree(new DirectoryInfo(root), root, targetDir, policy, folderStructure, stats);
        return stats;
    }

    private static void CopyTree(DirectoryInfo dir, string root, string target, ExclusionPolicy policy,
        StringBuilder structure, CopyStats stats)
    {
        FileSystemInfo[] entries;
        try
        {
            // Entries are ordered by name using ordinal comparison, so the same tree always yields
            // the same structure string. If listing this folder or creating its target fails, the
            // folder is recorded and its whole subtree is skipped. Empty folders are still
            // created.
            entries = dir.GetFileSystemInfos().OrderBy(e => e.Name, StringComparer.Ordinal).ToArray();
            Directory.CreateDirectory(target);
        }
        catch (Exception ex)
        {
            stats.Failed.Add($"{dir.FullName}（{ex.GetType().Name}：{ex.Message}）");
            return;
        }
        foreach (var entry in entries)
        {
            // Exclusion is checked on the full source path before anything is copied or recorded;
            // a null policy excludes nothing.
            if (policy != null && policy.IsExcluded(entry.FullName))
            {
                stats.SkippedExcluded++;
                continue;
            }
            string dest = Path.Combine(target, entry.Name);
            string relative = entry.FullName.Substring(root.Length + 1);
            try
            {
                if (entry is DirectoryInfo sub)
                {
                    // Folders are recorded before their contents, and files only after a
                    // successful copy. Example: a root holding a\x.txt and b.txt yields
                    // ",a,a\x.txt,b.txt".
                    structure.Append(',').Append(relative);
                    CopyTree(sub, root, dest, policy, structure, stats);
                }
                else
                {
                    ((FileInfo)entry).CopyTo(dest, true);
                    stats.Copied++;
                    structure.Append(',').Append(relative);
                }
            }
            catch (Exception ex)
            {
                // A failed entry is recorded with the exception type and message, and the loop
                // moves on to the next entry.
                stats.Failed.Add($"{entry.FullName}（{ex.GetType().Name}：{ex.Message}）");
            }
        }
    }

    /// <summary>
    /// 把資料夾壓成同名 .zip（備份壓縮密碼，AES-256），記錄 zip 雜湊（BackupIntegrity）後刪除原資料夾。
    /// 有檔案無法讀取時仍產生 zip，但保留原資料夾並回傳 false。
    /// </summary>
    public bool ZipDirectory(string directory, string? batchId, string service, ActionType action)
    {
        string dir = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The archive is written under a .tmp name and moved into place only once it is complete,
        // so a failure partway through leaves any earlier zip untouched.
        string zipPath = dir + ".zip", tmpPath = zipPath + ".tmp";
        using var scope = ActionLogger.Begin(batchId, service, action, zipPath);
        try
        {
            var unreadable = new List<string>();
            int count = 0;
            string password = ZipPassword.Current();
            using (var zip = new ZipOutputStream(File.Create(tmpPath)) { Password = password })
            {
                foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    FileStream fs;
                    // A file that cannot be opened is noted and skipped; the zip is still produced
                    // without it.
                    try { fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }
                    catch (Exception ex) { unreadable.Add($"{file}（{ex.Message}）"); continue; }
                    using (fs)
                    {
                        // Entry names are relative to the folder, and ZipEntry.CleanName turns
                        // backslashes into forward slashes. AESKeySize 256 encrypts each entry
                        // under the stream's password.
                        zip.PutNextEntry(new ZipEntry(ZipEntry.CleanName(file.Substring(dir.Length + 1)))
                        {
                            DateTime = File.GetLastWriteTime(file),
                            Size = fs.Length,
                            AESKeySize = 256,
                        });
                        fs.CopyTo(zip);
                        zip.CloseEntry();
                    }
                    count++;
                }
            }
            // The old integrity record is dropped before the old zip is replaced. A new record is
            // written only once the new file is in place.
            BackupIntegrity.Forget(zipPath);
            if (File.Exists(zipPath)) File.Delete(zipPath);
            File.Move(tmpPath, zipPath);
            BackupIntegrity.Record(zipPath, batchId, service, BackupIntegrity.SourceZip);
            scope.SetCount(count);
            // When some files were unreadable, the zip and its record stay, but the source folder
            // is kept and the scope is marked PartialBackup.
            if (unreadable.Count > 0)
            {
                scope.Fail(ActionResult.PartialBackup,
                    $"壓縮不完整：{unreadable.Count} 個檔案無法讀取（{string.Join("；", unreadable.Take(5))}），原資料夾已保留");
                return false;
            }
            // Read-only flags are cleared first so the recursive delete does not fail on them.
            ClearReadOnlyAttributesRecursively(dir);
            Directory.Delete(dir, true);
            scope.SetMessage($"已壓縮 {count} 個檔案並刪除原資料夾");
            return true;
        }
        catch (Exception ex)
        {
            // Removes the partial .tmp file, ignoring any error while doing so, then logs the
            // failure and rethrows the original exception.
            try { File.Delete(tmpPath); } catch { }
            scope.Fail(ex);
            throw;
        }
    }

    /// <summary>解壓備份 zip 到 destination（覆寫）；依序嘗試目前密碼與歷史密碼。</summary>
    public void UnZipDirectory(string zipPath, string destination, string? batchId, string service, ActionType action)
    {
        ActionLogger.Run(batchId, service, action, scope =>
        {
            Exception? last = null;
            // DefaultIfEmpty(null) guarantees one attempt without a password when there is no
            // candidate, which also keeps last non-null at the throw. Only a ZipException moves on
            // to the next password; any other error leaves the loop at once.
            foreach (var password in ZipPassword.Candidates().DefaultIfEmpty(null))
            {
                try
                {
                    new FastZip { Password = password }.ExtractZip(zipPath, destination, null);
                    return;
                }
                catch (ZipException ex) { last = ex; }
            }
            // Every candidate failed, so the error from the last attempt is rethrown.
            throw last!;
        }, zipPath);
    }
}
