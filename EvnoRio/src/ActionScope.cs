/*
 * Tracks one logged operation from start to finish. Start inserts a Running row and keeps its id,
 * the caller adjusts count, message and outcome while working, and Dispose writes the final
 * result, end time and stopwatch duration to that same row. When the insert never happened,
 * Dispose writes nothing, and the caller's work still runs normally.
 */
using System.Diagnostics;
using EvnoRio.Enum;
using EvnoRio.Models;

namespace EvnoRio
{
    /// <summary>
    /// 單次操作的記錄外殼。一定要用 using 包起來（Dispose 會把結束時間算進去）。
    /// 寫 log 失敗也不會中斷真正的業務工作。
    /// </summary>
    public sealed class ActionScope : IDisposable
    {
        private readonly string _batchId;
        private readonly string _service;
        private readonly ActionType _action;
        private readonly string? _target;
        private int? _count;
        private string? _message;
        private string? _errorCode;
        /// <summary>
        /// Defaults to OK, so a scope disposed without Fail or Skip records success. The later of
        /// Fail and Skip wins, and Skip does not clear an error code set earlier.
        /// </summary>
        private string _result = "OK";
        private DateTime _startTime;
        private readonly Stopwatch _sw = new Stopwatch();
        /// <summary>
        /// -1 means no row was inserted; Dispose checks this to decide whether there is anything to
        /// complete.
        /// </summary>
        private long _actionId = -1;
        /// <summary>
        /// Set on the first Dispose, so later Dispose calls return at once and cannot complete the
        /// row twice.
        /// </summary>
        private bool _completed;

        /// <summary>這次操作的主鍵。</summary>
        public long ActionId => _actionId;

        /// <summary>這次執行的批次代號。</summary>
        public string BatchId => _batchId;

        internal ActionScope(string batchId, string service, ActionType action,
            string? target, int? count, string? message)
        {
            _batchId = batchId;
            _service = service ?? "Unknown";
            _action = action;
            _target = target;
            _count = count;
            _message = message;
        }

        internal void Start()
        {
            // The wall-clock start goes into the row, while the stopwatch started next to it
            // measures the duration that Dispose reports.
            _startTime = DateTime.Now;
            _sw.Start();

            var repo = ActionLogger.GetRepository();
            if (repo == null) return;

            try
            {
                var entry = new ActionLogEntry
                {
                    BatchId = _batchId,
                    DeviceID = ActionLogger.DeviceId,
                    Service = _service,
                    Action = _action.ToString(),
                    Target = _target,
                    ItemCount = _count,
                    StartTime = _startTime,
                    EndTime = null,
                    DurationMs = null,
                    Result = "Running",
                    Message = _message
                };
                // Insert's return value becomes the row key. If Insert throws, _actionId stays -1
                // and the scope behaves as unlogged.
                _actionId = repo.Insert(entry);
            }
            catch (Exception ex)
            {
                ActionLogger.SafeErrLog($"Begin 失敗（{_service}/{_action}）：{ex.Message}");
            }
        }

        /// <summary>執行中更新筆數（例如做完才知道成功幾筆）。</summary>
        public void SetCount(int count)
        {
            _count = count;
        }

        /// <summary>執行中更新補充訊息。</summary>
        public void SetMessage(string message)
        {
            _message = message;
        }

        /// <summary>標記本次為失敗（Result=Fail）；Dispose 時才寫回 DB。</summary>
        public void Fail(string errorCode, string? message = null)
        {
            _result = "Fail";
            _errorCode = errorCode;
            // A null message keeps whatever the constructor or SetMessage set; only a supplied
            // message replaces it.
            if (message != null)
            {
                _message = message;
            }
        }

        /// <summary>標記本次失敗，自動帶例外名稱當 ErrorCode。</summary>
        public void Fail(Exception ex)
        {
            // The exception type's short name becomes the error code and its message replaces the
            // scope message, for example IOException plus its text.
            Fail(ex.GetType().Name, ex.Message);
        }

        /// <summary>標記本次為略過（Result=Skip）。</summary>
        public void Skip(string? message = null)
        {
            _result = "Skip";
            if (message != null)
            {
                _message = message;
            }
        }

        public void Dispose()
        {
            if (_completed)
            {
                return;
            }
            _completed = true;
            // Stopping the stopwatch before the early return fixes the elapsed time even when no
            // row is completed.
            _sw.Stop();

            if (_actionId < 0)
            {
                // 沒有成功 Insert 的情況下（例如 DB 沒啟用），就不用補 Complete 了。
                return;
            }

            try
            {
                var repo = ActionLogger.GetRepository();
                // The end time is read here, while the duration comes from the stopwatch, so the
                // two are measured independently.
                repo?.Complete(_actionId, _result, DateTime.Now, _sw.ElapsedMilliseconds,
                    _count, _errorCode, _message);
            }
            catch (Exception ex)
            {
                ActionLogger.SafeErrLog($"Complete 失敗（{_service}/{_action}，ActionId={_actionId}）：{ex.Message}");
            }
        }
    }
}
