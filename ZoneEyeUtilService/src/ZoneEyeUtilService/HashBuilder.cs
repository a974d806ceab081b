/*
 * Rebuilds the stored fingerprints of each protected folder. For every folder it clears the old
 * file hashes and hashes each file the exclusion policy does not skip. It then copies the folder
 * to a backup location, zips the copy and stores a hash of the copied structure. The static
 * constructor builds both repositories once from Utility's database settings, and all methods
 * share them. RebuildAllHashes drives the loop and calls RebuildSingleFolder, which calls
 * BackupAndHashFolderStructure only after its hashing pass finishes.
 */
using System.ServiceProcess;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Microsoft.Extensions.Configuration.UserSecrets;
using EvnoRio;
using static ZoneEye.Module.Repositories.FileHashGenRepository;
using EvnoRio.DataAccess;
using EvnoRio.Repositories;
using ZoneEye.Module.Repositories;
using EvnoRio.Enum;

namespace ZoneEyeUtilService
{
    public static class HashBuilder
    {
        private static FileHashGenRepository _fileHashGenRepo;
        private static FolderRepository _folderRepo;

        /// <summary>
        /// Runs once before the class is first used. If the provider cannot be created, the
        /// exception surfaces as a TypeInitializationException and the class cannot be used for the
        /// rest of the process.
        /// </summary>
        static HashBuilder()
        {
            var databaseType = Utility.DatabaseType;
            var connectionString = Utility.ConnectionString;
            var dbProvider = DatabaseFactory.CreateDatabaseProvider(databaseType, connectionString);

            _fileHashGenRepo = new FileHashGenRepository(dbProvider, databaseType);
            _folderRepo = new FolderRepository(dbProvider, databaseType);
        }

        /// <summary>
        /// 依資料庫中保護資料夾清單，重建檔案指紋與備份資料夾結構指紋。
        /// 傳入 batchId 與主程式本次監控一致，重建產生的操作紀錄才能掛在同一輪底下。
        /// </summary>
        public static int RebuildAllHashes(string batchId = null)
        {
            // Returns the number of folders whose file hashes were rebuilt. Folders missing on
            // disk or holding no files are logged as skipped and are not counted. An exception
            // from any folder propagates and ends the loop.
            var protectFolders = _folderRepo.GetAllProtectFolders();
            int count = 0;

            // Loaded once and shared by every folder in this run, so exclusion changes made during
            // the run take effect on the next call.
            var policy = ExclusionPolicy.FromDatabase();
            Logger.Log($"重建指紋使用的{policy.Describe()}", batchId);

            foreach (var info in protectFolders)
            {
                string protectFolder = info.Folder;
                string protectPath = info.Path;

                if (!Directory.Exists(protectPath))
                {
                    Logger.Log("【警告】指定的保護資料夾不存在：" + protectPath, batchId);
                    ActionLogger.WriteInstant(batchId, ActionService.UtilService, ActionType.HashRebuild, ActionResult.Skip,
                        protectPath, null, "受保護資料夾不存在，略過重建");
                    continue;
                }

                Logger.Log("開始重建數位指紋：" + protectPath, batchId);

                if (RebuildSingleFolder(protectFolder, protectPath, policy, batchId))
                {
                    count++;
                }
            }

            return count;
        }
        private static bool RebuildSingleFolder(string protectFolder, string protectPath, ExclusionPolicy policy,
            string batchId = null)
        {
            // 1. 刪除 FileTable 裡這個 Folder 的舊指紋
            var deleteParam = new DynamicParameters();
            deleteParam.Add("Folder", protectFolder);
            // The folder path with trailing slashes trimmed, plus a separator and %. For example
            // "D:\Site\" gives "D:\Site\%", so hashes of a sibling such as "D:\Site2" are kept.
            deleteParam.Add("Path", protectPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar + "%");

            _fileHashGenRepo.FileTableDelete(deleteParam);
            ActionLogger.WriteInstant(batchId, ActionService.UtilService, ActionType.HashClear, ActionResult.OK,
                protectPath, null, "已清空此資料夾的舊指紋（FileTable）");

            // Old hashes are already cleared at this point, so a folder that is now empty ends
            // with no FileTable rows and returns false, which also skips the backup step.
            var allFiles = Directory.GetFiles(protectPath, "*.*", SearchOption.AllDirectories);
            if (allFiles.Length == 0)
            {
                Logger.Log("該資料夾內沒有任何檔案，無需產生數位指紋：" + protectPath, batchId);
                ActionLogger.WriteInstant(batchId, ActionService.UtilService, ActionType.HashRebuild, ActionResult.Skip,
                    protectPath, null, "該資料夾內沒有任何檔案，無需產生數位指紋");
                return false;
            }

            // The scope starts with the total file count; SetCount below replaces it with the
            // number actually hashed, so 10 files with 3 excluded record 7.
            var scope = ActionLogger.Begin(batchId, ActionService.UtilService, ActionType.HashRebuild, protectPath, allFiles.Length);
            int hashed = 0, skippedExcluded = 0;
            try
            {
                // 2. 為該 Folder 下「排除規則以外」的必檔檔案產生指紋並寫入
                foreach (var filePath in allFiles)
                {
                    // Excluded files are only counted; they are never hashed or stored.
                    if (policy.IsExcluded(filePath))
                    {
                        skippedExcluded++;
                        continue;
                    }

                    var fileName = Path.GetFileName(filePath);
                    var fileHash = Utility.HashFile(filePath);

                    var insertParam = new DynamicParameters();
                    insertParam.Add("Folder", protectFolder);
                    insertParam.Add("FilePath", filePath);
                    insertParam.Add("FileName", fileName);
                    insertParam.Add("Hash", fileHash);
                    insertParam.Add("CreateDate", DateTime.Now);

                    // FileTableAdd opens its own connection, so a folder of N hashed files makes N
                    // separate inserts.
                    _fileHashGenRepo.FileTableAdd(insertParam);
                    hashed++;
                }
            }
            catch (Exception ex)
            {
                // The error is recorded on the scope and rethrown, so the backup step does not run
                // and RebuildAllHashes stops.
                scope.Fail(ex);
                throw;
            }
            // The final count and message are set before Dispose ends the scope.
            scope.SetCount(hashed);
            scope.SetMessage($"已產生 {hashed} 個檔案的指紋（略過排除項 {skippedExcluded} 個）");
            scope.Dispose();

            // 3. 產生資料夾壓縮備份與資料夾結構 Hash
            BackupAndHashFolderStructure(protectFolder, protectPath, policy, batchId);
            Logger.Log("完成重建數位指紋：" + protectPath, batchId);
            // Also reached when BackupPath is blank, because that case returns without throwing,
            // so the folder still counts as rebuilt.
            return true;
        }
        private static void BackupAndHashFolderStructure(string protectFolder, string protectPath, ExclusionPolicy policy,
            string batchId = null)
        {
            BasicInfo info = new BasicInfo(new BasicInfoRepository());
            // With a blank BackupPath the new file hashes stay, but no backup is made and the
            // stored structure hash is left unchanged.
            if (string.IsNullOrWhiteSpace(info.BackupPath))
            {
                Logger.Log("未設定 BackupPath，跳過資料夾備份與結構Hash：" + protectPath, batchId);
                // 關鍵：沒備份的結果 — 日後若被改動/刪除時無法還原，必須明確記錄
                ActionLogger.WriteInstant(batchId, ActionService.UtilService, ActionType.FolderHashUpdate, ActionResult.Skip,
                    protectPath, null, "未設定備份路徑（BackupPath），依設定跳過資料夾備份與結構指紋；日後即時監控將無法還原此資料夾");
                return;
            }

            // The directory name is derived from the full protected path plus "_Backup", so each
            // protected folder gets its own directory under BackupPath and a rebuild replaces it.
            var backupFolderName = Utility.GetValidFileName(protectPath) + "_Backup";
            var destinationBackupPath = Path.Combine(info.BackupPath, backupFolderName);
            var backupScope = ActionLogger.Begin(batchId, ActionService.UtilService, ActionType.FolderHashUpdate, destinationBackupPath);
            try
            {
                // 1. 刪除舊備份
                if (Directory.Exists(destinationBackupPath))
                {
                    // Read-only attributes are cleared first because a recursive Directory.Delete
                    // fails on read-only files.
                    Utility.ClearReadOnlyAttributesRecursively(destinationBackupPath);
                    Directory.Delete(destinationBackupPath, true);
                }

                // 2. 取得當下資料夾結構 (Hash String)
                StringBuilder folderFileHashString = new StringBuilder();

                // 3. 複製受保護資料夾到備份位置
                var copyStats = Utility.CopyDirectoryAndGetStructure(protectPath, destinationBackupPath, policy,
                    ref folderFileHashString);

                // Unreadable items are logged without stopping the run; further down they decide
                // whether the scope ends as PartialBackup.
                if (copyStats.Failed.Count > 0)
                {
                    Logger.ErrLog($"備份複製略過 {copyStats.Failed.Count} 個無法讀取的項目：{copyStats.FailedSummary()}",
                        nameof(HashBuilder), batchId);
                }

                // 4. 壓縮備份 (傳入 batchId 讓 ZIP 歷程掛在同一輪底下)
                var zipOk = new Utility().ZipDirectory(destinationBackupPath, batchId, ActionService.UtilService, ActionType.BackupZip);
                // A false result from ZipDirectory is logged and noted in the final message, but
                // it does not fail the scope.
                if (!zipOk)
                {
                    Logger.ErrLog("備份壓縮不完整（部分檔案無法讀取），備份資料夾已保留：" + destinationBackupPath,
                        nameof(HashBuilder), batchId);
                }

                // 5. 計算整體結構 Hash
                var finalFolderHash = Utility.HashString(folderFileHashString.ToString().Substring(Math.Min(1, folderFileHashString.Length)));

                // 6. 更新 FolderTable Hash
                var updateParam = new DynamicParameters();
                // The hash is taken from the structure string without its first character, so
                // ",a,b" is hashed as "a,b" and an empty builder hashes the empty string. The
                // parameter name "path" matches @path in UpdateFolderHash.
                updateParam.Add("Hash", finalFolderHash);
                updateParam.Add("Folder", protectFolder);
                updateParam.Add("path", protectPath);
                updateParam.Add("LastCheckDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                _folderRepo.UpdateFolderHash(updateParam);
                Logger.Log("已備份並更新結構Hash：" + protectPath, batchId);

                // Split on ',' yields one more part than there are commas, so this counts commas:
                // ",a,b" gives 3 parts and 2 items, and an empty string gives 0.
                var structureItems = Math.Max(0, folderFileHashString.ToString().Split(',').Length - 1);
                backupScope.SetCount(structureItems);

                // 成功但不完整時：誠實標記「備份不完整」，而非顯示成功讓管理者誤判可復原
                var detail = $"複製 {copyStats.Copied} 個檔案、依規則排除 {copyStats.SkippedExcluded} 項";
                // The structure hash is already saved by this point, so a partial backup still
                // updates FolderTable.
                if (copyStats.Failed.Count > 0)
                {
                    backupScope.Fail(ActionResult.PartialBackup,
                        $"備份不完整：{copyStats.Failed.Count} 個項目無法讀取而未備份（{copyStats.FailedSummary()}）；{detail}；結構含 {structureItems} 個項目；" +
                        ((zipOk ? "備份壓縮完成" : "備份壓縮不完整，原資料夾已保留")));
                }
                else
                {
                    backupScope.SetMessage($"已複製備份並更新結構指紋（{detail}；結構含 {structureItems} 個檔案／資料夾項目；" +
                        (zipOk ? "備份壓縮完成" : "備份壓縮不完整，原資料夾已保留") + "）");
                }
            }
            catch (Exception ex)
            {
                // Errors from the delete, copy, zip or database update are recorded and rethrown;
                // the finally block disposes the scope on every path.
                backupScope.Fail(ex);
                throw;
            }
            finally
            {
                backupScope.Dispose();
            }
        }
    }
}
