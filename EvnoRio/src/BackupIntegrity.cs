/*
 * Records a SHA-256 hash and size for backup ZIP files in a database table, and later checks files
 * on disk against those records. Paths pass through Path.GetFullPath before reaching the table, so
 * Record, Forget, Verify and BaselineMissing use one key per file. GetRepository creates the
 * repository and its table under a lock and lets exceptions propagate. Each public method catches
 * them itself, so problems surface as null, an Error outcome or a failure count.
 */
using System.Security.Cryptography;
using EvnoRio.Repositories;

namespace EvnoRio
{
    /// <summary>驗證結果＋雜湊資訊。</summary>
    public sealed class BackupVerifyOutcome
    {
        /// <summary>
        /// Which fields are filled depends on Result. Error can carry only the recorded values,
        /// NoRecord only the actual ones, and Match and Mismatch carry both.
        /// </summary>
        public BackupVerifyResult Result { get; init; }
        public string? RecordedSha256 { get; init; }       // 紀錄中的雜湊（無紀錄則 null）
        public DateTime? RecordedAt { get; init; }         // 紀錄建立時間（無紀錄則 null）
        public string? ActualSha256 { get; init; }         // 現場實際算到的雜湊（沒算成則 null）
        public long? ActualSize { get; init; }             // 現場實際大小（沒算成則 null）
        public string? Error { get; init; }                // 錯誤訊息（Error 狀態時填）
    }

    /// <summary>備份檔雜湊資訊。</summary>
    public sealed class BackupHashInfo
    {
        public string Sha256 { get; init; } = "";
        public long FileSize { get; init; }
    }

    /// <summary>
    /// 備份檔完整性：ZIP 檔寫檔當下算 SHA-256 記起來；驗證時比對現場檔。
    /// 設計原則：任何步驟失敗都不能影響備份本身是否算成功。
    /// </summary>
    public static class BackupIntegrity
    {
        // source
        public const string SourceZip = "Zip";
        /// <summary>
        /// Passed as the source argument of Record. BaselineMissing uses the Baseline value, and
        /// Record picks its log wording from it.
        /// </summary>
        public const string SourceBaseline = "Baseline";

        private static BackupZipHashRepository? _repo;
        /// <summary>
        /// Set only after EnsureTableExists returns. A failed check propagates its exception to the
        /// caller and is retried on the next call.
        /// </summary>
        private static bool _tableEnsured;

        private static BackupZipHashRepository GetRepository()
        {
            lock (_gate)
            {
                if (_repo == null) _repo = new BackupZipHashRepository();
                if (!_tableEnsured)
                {
                    _repo.EnsureTableExists();
                    _tableEnsured = true;
                }
                return _repo;
            }
        }

        /// <summary>SHA-256（大寫 hex），串流讀檔。</summary>
        public static string ComputeSha256(string path)
        {
            // A 64 KB buffer with the sequential-scan hint reads the file once, start to end.
            // FileShare.Read lets other readers keep the file open meanwhile.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16,
                FileOptions.SequentialScan);
            var hash = SHA256.HashData(fs);
            // Produces 64 uppercase hex characters. Verify compares case-insensitively, so stored
            // lowercase values still match.
            return Convert.ToHexString(hash);
        }

        /// <summary>
        /// 記錄一個備份檔的雜湊。失敗回 null（只寫本機檔，不丟例外）。
        /// source：Zip＝當次壓縮當下算的；Baseline＝補記既有檔。
        /// </summary>
        public static BackupHashInfo? Record(string zipPath, string? batchId, string service, string source)
        {
            try
            {
                var fullPath = Path.GetFullPath(zipPath);
                // Size is read before hashing; a missing file throws here and ends as a null
                // return.
                var size = new FileInfo(fullPath).Length;
                var sha = ComputeSha256(fullPath);

                GetRepository().Upsert(new BackupZipHashRow
                {
                    ZipPath = fullPath,
                    Sha256 = sha,
                    FileSize = size,
                    CreatedAt = DateTime.Now,
                    BatchId = batchId,
                    Service = service,
                    Source = source
                });

                // Only the log wording depends on source; any value other than Baseline gets the
                // normal recorded message.
                var tag = source == SourceBaseline ? "既有備份檔雜湊補記" : "備份檔雜湊已記錄";
                Logger.Log($"{tag}：{fullPath}，大小 {size} bytes，SHA-256＝{sha}", "INFO", batchId);
                return new BackupHashInfo { Sha256 = sha, FileSize = size };
            }
            catch (Exception ex)
            {
                // The error-log call is itself wrapped, so a failing logger cannot turn a hashing
                // failure into an exception for the backup.
                try { Logger.ErrLog($"備份檔雜湊記錄失敗：{zipPath}，{ex.GetType().Name}：{ex.Message}", nameof(BackupIntegrity), batchId); }
                catch { }
                return null;
            }
        }

        /// <summary>刪檔前／隔離前呼叫：把這個路徑的紀錄拿掉。</summary>
        public static void Forget(string zipPath)
        {
            try { GetRepository().Delete(Path.GetFullPath(zipPath)); }
            catch (Exception ex) { try { Logger.ErrLog($"刪除備份檔雜湊紀錄失敗：{zipPath}，{ex.Message}", nameof(BackupIntegrity)); } catch { } }
        }

        /// <summary>
        /// 驗證一個備份檔。
        /// Error＝讀取紀錄或計算雜湊失敗（含檔案不存在）；NoRecord＝沒紀錄可比；Match／Mismatch＝依比對結果。
        /// 回傳結果含驗證當下的雜湊與檔案大小。
        /// </summary>
        public static BackupVerifyOutcome Verify(string zipPath)
        {
            string fullPath;
            BackupZipHashRow? row;
            try
            {
                // The record is read first, so a database failure is reported as Error without
                // opening the file at all.
                fullPath = Path.GetFullPath(zipPath);
                row = GetRepository().Get(fullPath);
            }
            catch (Exception ex)
            {
                return new BackupVerifyOutcome
                {
                    Result = BackupVerifyResult.Error,
                    Error = "讀取雜湊紀錄失敗：" + ex.GetType().Name + "：" + ex.Message,
                };
            }

            string actualSha;
            long actualSize;
            try
            {
                actualSize = new FileInfo(fullPath).Length;         // 不存在會丟 FileNotFoundException
                actualSha = ComputeSha256(fullPath);
            }
            catch (Exception ex)
            {
                // 計不出雜湊視為計算出錯（不冒充 Mismatch）
                return new BackupVerifyOutcome
                {
                    Result = BackupVerifyResult.Error,
                    RecordedSha256 = row?.Sha256,
                    RecordedAt = row?.CreatedAt,
                    Error = "計算備份檔雜湊失敗：" + ex.GetType().Name + "：" + ex.Message,
                };
            }

            // Reached only after the file was hashed, so NoRecord always carries the current hash
            // and size.
            if (row == null)
            {
                return new BackupVerifyOutcome
                {
                    Result = BackupVerifyResult.NoRecord,
                    ActualSha256 = actualSha,
                    ActualSize = actualSize,
                };
            }

            // Example: stored ABC… against computed abc… counts as Match. Any differing hex digit
            // gives Mismatch, with both hashes returned.
            var match = string.Equals(row.Sha256, actualSha, StringComparison.OrdinalIgnoreCase);
            return new BackupVerifyOutcome
            {
                Result = match ? BackupVerifyResult.Match : BackupVerifyResult.Mismatch,
                RecordedSha256 = row.Sha256,
                RecordedAt = row.CreatedAt,
                ActualSha256 = actualSha,
                ActualSize = actualSize,
            };
        }

        /// <summary>掃資料夾裡已存在的備份檔，沒雜湊紀錄的補記。回傳 (掃描數, 新寫數, 失敗數)。</summary>
        public static (int Scanned, int Recorded, int Failed) BaselineMissing(string folder, string pattern, string? batchId, string service)
        {
            int scanned = 0, recorded = 0, failed = 0;
            try
            {
                // A blank or missing folder returns (0, 0, 0) without touching the repository.
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return (0, 0, 0);
                var repo = GetRepository();
                foreach (var f in Directory.GetFiles(folder, pattern, SearchOption.TopDirectoryOnly))
                {
                    scanned++;
                    // If the lookup throws, the file counts as failed and is not recorded.
                    try { if (repo.Get(Path.GetFullPath(f)) != null) continue; }
                    catch { failed++; continue; }
                    // Example: 5 files with 2 already recorded and 3 hashed fine gives (5, 3, 0).
                    // A file that cannot be read adds to Failed instead.
                    if (Record(f, batchId, service, SourceBaseline) != null) recorded++; else failed++;
                }
            }
            catch (Exception ex)
            {
                // An exception outside the per-file handling, such as while listing the folder,
                // still returns the counts gathered so far.
                try { Logger.ErrLog($"既有備份檔雜湊補記失敗：{folder}，{ex.GetType().Name}：{ex.Message}", nameof(BackupIntegrity), batchId); } catch { }
            }
            return (scanned, recorded, failed);
        }

        private static readonly object _gate = new object();
    }
}
