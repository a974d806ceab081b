/*
 * Writes structured operation records to a local log database through a lazily created repository.
 * Whenever anything in that path fails, it writes to a local error file and the console instead,
 * so callers never see a logging exception. Begin and the two Run overloads create an ActionScope,
 * which inserts a Running row up front and completes it on dispose. WriteInstant and
 * WriteConfigChange each insert one row that is already finished. All writers share GetRepository,
 * which builds the repository and ensures its table under one lock. They also share DeviceId,
 * which caches the product serial for five minutes.
 */
using EvnoRio.Enum;
using EvnoRio.Models;
using EvnoRio.Repositories;

namespace EvnoRio
{
    /// <summary>
    /// 操作結構化日誌的寫入入口。
    /// 用法：
    ///   using var scope = ActionLogger.Begin(batch, service, ActionType.Backup, target);
    ///   ... 做事（失敗時 scope.Fail(ex)）...
    /// Dispose 時自動 Complete（計算 Duration）。寫 DB 失敗只寫本機檔，不影響業務流程。
    /// </summary>
    public static class ActionLogger
    {
        /// <summary>
        /// Created by the first GetRepository call and reused afterwards; _gate guards it.
        /// </summary>
        private static ActionLogRepository? _repo;
        /// <summary>
        /// Stays false until EnsureTableExists returns without throwing, so a failed table check is
        /// retried on the next call.
        /// </summary>
        private static bool _tableEnsured;
        /// <summary>
        /// The cached serial and the UTC time it was read. DeviceId reads both to decide whether
        /// the cache is still within five minutes.
        /// </summary>
        private static string? _deviceId;
        private static DateTime _deviceIdAtUtc;

        /// <summary>產生一組新的整次執行代號（32 位小寫 hex）。</summary>
        public static string NewBatchId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 開始一個操作：立即寫 Begin 形式（Result=Running, EndTime=NULL），回傳 scope。
        /// batchId 為 null 時自動產生一組新的。
        /// </summary>
        public static ActionScope Begin(string batchId, string service, ActionType action,
            string? target = null, int? count = null, string? message = null)
        {
            // A null batchId still gets a fresh id here. Start then inserts the Running row at
            // once, before the caller's work begins.
            var scope = new ActionScope(batchId ?? NewBatchId(), service, action, target, count, message);
            scope.Start();
            return scope;
        }

        /// <summary>
        /// 即時記一筆已完成的操作（EndTime=開始=結束、Duration=0），不需 using 外殼。
        /// 供「沒有自己 Dispose 邊界」的記錄使用。
        /// </summary>
        public static void WriteInstant(string? batchId, string service, ActionType action, string result,
            string? target = null, int? count = null, string? message = null, string? errorCode = null)
        {
            try
            {
                // When the repository could not be initialised, the record is dropped;
                // GetRepository has already logged that failure.
                var repo = GetRepository();
                if (repo == null) return;
                // Start and end share one timestamp, so the row reads as zero duration. A null
                // service falls back to Unknown and a null result to OK.
                var now = DateTime.Now;
                repo.Insert(new ActionLogEntry
                {
                    BatchId = batchId ?? NewBatchId(),
                    DeviceID = DeviceId,
                    Service = service ?? "Unknown",
                    Action = action.ToString(),
                    Target = target,
                    ItemCount = count,
                    StartTime = now,
                    EndTime = now,
                    DurationMs = 0,
                    Result = result ?? "OK",
                    ErrorCode = errorCode,
                    Message = message
                });
            }
            catch (Exception ex)
            {
                SafeErrLog($"WriteInstant 失敗（{service}/{action}）：{ex.Message}");
            }
        }

        /// <summary>
        /// 便利包裝：以 using 自動包一段操作。
        ///   ActionLogger.Run(batch, Logger.Service, ActionType.Backup, s => { ...; s.SetCount(3); });
        /// </summary>
        public static void Run(string batchId, string service, ActionType action,
            Action<ActionScope> body, string? target = null, int? count = null, string? message = null)
        {
            // The catch sits inside the using, so Fail marks the scope before Dispose writes the
            // completion. The exception is then rethrown unchanged. A body that returns normally
            // leaves the result as OK unless it called Fail or Skip itself.
            using var scope = Begin(batchId, service, action, target, count, message);
            try
            {
                body(scope);
            }
            catch (Exception ex)
            {
                scope.Fail(ex);
                throw;
            }
        }

        /// <summary>有回傳值的版本。</summary>
        public static T Run<T>(string batchId, string service, ActionType action, Func<ActionScope, T> body,
            string? target = null, int? count = null, string? message = null)
        {
            // Same ordering as the void overload: Fail runs before the using disposes the scope,
            // and the return value passes through untouched.
            using var scope = Begin(batchId, service, action, target, count, message);
            try
            {
                return body(scope);
            }
            catch (Exception ex)
            {
                scope.Fail(ex);
                throw;
            }
        }

        /// <summary>手動建立資料表。</summary>
        public static bool EnsureTable()
        {
            // True only when the repository exists and its table check has succeeded at least
            // once. A false result can turn true on a later call.
            return GetRepository() != null;
        }

        /// <summary>
        /// 指定的操作者：設定後，之後的寫入自動帶上。
        /// 優先度：此欄 &gt; 網域\工作階段帳號。
        /// </summary>
        public static string? OperatorOverride { get; set; }

        /// <summary>目前操作者：優先 OperatorOverride；否則「網域\工作階段帳號」。</summary>
        public static string CurrentOperator
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(OperatorOverride)) return OperatorOverride!;
                try { return Environment.UserDomainName + "\\" + Environment.UserName; }
                catch { return "unknown"; }
            }
        }

        /// <summary>
        /// 寫一筆「設定變更」結構化紀錄（本機 Log DB，不影響業務流程）。
        /// action=ConfigChange、Target=變更項目、
        /// Message=變更人 + 舊值→新值（截斷 300 字）。
        /// </summary>
        public static bool WriteConfigChange(string target, string? oldValue, string? newValue, string? note = null)
        {
            try
            {
                // Nulls become empty strings before the ordinal compare. So null to empty, or
                // identical text, counts as no change and returns false without writing.
                var oldV = oldValue ?? "";
                var newV = newValue ?? "";
                if (string.Equals(oldV, newV, StringComparison.Ordinal)) return false;   // 無實質變更不記
                // Both values are clipped; for example, a 301-character new value is recorded as
                // its first 300 characters followed by an ellipsis.
                var msg = $"由 {CurrentOperator} 將 {target} 由「{Clip(oldV)}」改為「{Clip(newV)}」" +
                          (string.IsNullOrEmpty(note) ? "" : "；" + note);
                WriteInstant(null, Logger.Service, ActionType.ConfigChange, "OK", target, message: msg);
                // True means a change was found and passed to WriteInstant. WriteInstant swallows
                // its own write errors, so true does not confirm that the row was stored.
                return true;
            }
            catch (Exception ex)
            {
                SafeErrLog($"WriteConfigChange 失敗（{target}）：{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Length is counted in UTF-16 code units; strings at or below max are returned as they
        /// are.
        /// </summary>
        private static string Clip(string s, int max = 300) => s.Length <= max ? s : s.Substring(0, max) + "…";

        /// <summary>
        /// 查資源監控上次發出的警報時間（service+target），給「冷卻」判斷用。
        /// 沒查到或 DB 沒開回 null（呼叫端應「放行」，不因查詢失敗而壓制警報）。
        /// </summary>
        public static DateTime? GetLastResourceAlertTime(string service, string target)
        {
            // Null covers three cases: no matching alert, an unavailable repository, or a query
            // exception.
            try { return GetRepository()?.GetLastResourceAlertTime(service, target); }
            catch (Exception ex) { SafeErrLog($"GetLastResourceAlertTime 失敗（{service}/{target}）：{ex.Message}"); return null; }
        }

        /// <summary>裝置識別（產品序號）。</summary>
        internal static string DeviceId
        {
            get
            {
                // SN 就算抓不到也先快取 5 分鐘就好（避免每次寫都反覆抓）
                if (_deviceId != null && DateTime.UtcNow - _deviceIdAtUtc < TimeSpan.FromMinutes(5))
                    return _deviceId;
                string sn;
                try { sn = Utility.GetProductSN() ?? ""; }
                catch { sn = ""; }
                _deviceId = sn;
                // The timestamp is taken after the lookup, so the five-minute window starts when
                // the serial was obtained, empty or not.
                _deviceIdAtUtc = DateTime.UtcNow;
                return sn;
            }
        }

        /// <summary>
        /// 取（首次時建立）log DB Repository，並確保資料表存在。
        /// 任何一個步驟失敗都只會在本機檔記一筆，回傳 null，不丟例外給業務流程。
        /// </summary>
        internal static ActionLogRepository? GetRepository()
        {
            // The lock stops concurrent first writers from creating two repositories or running
            // the table check twice. _gate is a static readonly field and is initialised before
            // any static member runs.
            lock (_gate)
            {
                try
                {
                    if (_repo == null) _repo = new ActionLogRepository();
                    if (!_tableEnsured)
                    {
                        _repo.EnsureTableExists();
                        _tableEnsured = true;
                    }
                    return _repo;
                }
                catch (Exception ex)
                {
                    // Returning null makes every caller skip its database write. _repo may already
                    // exist, but _tableEnsured stays false, so the table check reruns on the next
                    // call.
                    SafeErrLog("ActionLog 初始化失敗（下次寫入時重試）：" + ex.Message);
                    return null;
                }
            }
        }

        /// <summary>同步寫一行本機檔與 Console，不丟例外。</summary>
        internal static void SafeErrLog(string message)
        {
            // Each sink is tried separately, so a failing file logger still lets the console line
            // through; every exception is dropped.
            try { Logger.ErrLog("【ActionLog】" + message, nameof(ActionLogger)); }
            catch { }
            try { Console.WriteLine("【ActionLog】" + message); }
            catch { }
        }

        private static readonly object _gate = new object();
    }
}
