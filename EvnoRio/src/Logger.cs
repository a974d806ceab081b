/*
 * Appends one-line records to daily text files, keeping a general log and a separate error log
 * whose file names include the product serial token, the service name and the date. Log and ErrLog
 * format each record as timestamp|service|level|batchId|message, escaping the message so it stays
 * on one line. The record is then written under a process-wide lock, with up to three attempts.
 * The first write of each day in the process deletes log_* and ErrLog_* files older than the
 * configured retention. The service name and serial token are cached in static fields, and the
 * serial is looked up again at most every five minutes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace EvnoRio
{
    public static class Logger
    {
        private static string _service;
        /// <summary>
        /// 本服務的服務名稱（BizService.ServiceName，例：DataGenService / SamplingService）。
        /// 寫入 log 每行帶出，供「系統訊息查詢」(SystemLogQueryService) 依服務篩選；
        /// 未設定時由執行組件猜出並快取，後續皆用快取值。
        /// </summary>
        public static string Service
        {
            get
            {
                // On first read with no value set, the name is guessed from the entry assembly,
                // and any exception gives "Unknown". Setting a null or blank value clears the
                // cache, so the next read guesses again.
                if (_service == null)
                {
                    try { _service = Utility.GuessServiceFromAssembly(System.Reflection.Assembly.GetEntryAssembly()); }
                    catch { _service = "Unknown"; }
                }
                return _service;
            }
            set { _service = string.IsNullOrWhiteSpace(value) ? null : value; }
        }

        // log 檔名帶入產品識別碼（機器碼對應的 ProductIaauthcode，即產品序號），
        // 同事傳檔時一眼辨別版本；取不到（尚未註冊/DB 不通）退回 UNKNOWN。僅以檔名分辨，行內容不帶。
        private static string _productSn;
        private static DateTime _productSnAtUtc;

        /// <summary>
        /// 產品識別碼（檔名 token）：呼叫一向不帶快取（ProductLicense 要能註冊後自動轉新名），
        /// 僅設短效節流（5 分鐘）避免高頻 log 反覆查 DB；含檔名非法字元的一律換 _。
        /// </summary>
        private static string ProductSn
        {
            get
            {
                // The cached token is reused for five minutes after the last lookup; after that
                // Utility.GetProductSN is called again, so a serial registered later shows up in
                // file names within five minutes.
                if (_productSn != null && (DateTime.UtcNow - _productSnAtUtc) < TimeSpan.FromMinutes(5))
                    return _productSn;
                string sn = "";
                try { sn = Utility.GetProductSN() ?? ""; } catch { /* 查不到就退回 UNKNOWN */ }
                if (string.IsNullOrWhiteSpace(sn)) sn = "UNKNOWN";
                // Every character that is invalid in file names becomes '_', then the token is cut
                // to at most 40 characters.
                foreach (char c in Path.GetInvalidFileNameChars()) sn = sn.Replace(c, '_');
                _productSn = sn.Length > 40 ? sn.Substring(0, 40) : sn;
                _productSnAtUtc = DateTime.UtcNow;
                return _productSn;
            }
        }

        // 統一 log 路徑：{log 目錄}\log_{ProductSn}_{Service}_{yyyyMMdd}.txt / ErrLog_*.txt
        private static readonly string logDir = PathHelper.GetLogsPath();
        /// <summary>
        /// The path is recomputed on every access, so the date, serial and service parts switch on
        /// their own at midnight or after a serial refresh.
        /// </summary>
        private static string logFilePath => Path.Combine(logDir, $"log_{ProductSn}_{Service}_{DateTime.Now:yyyyMMdd}.txt");
        private static string errLogFilePath => Path.Combine(logDir, $"ErrLog_{ProductSn}_{Service}_{DateTime.Now:yyyyMMdd}.txt");

        // 同進程序列寫入
        private static readonly object _gate = new object();

        // 每日只清一次
        private static DateTime _lastCleanDate = DateTime.MinValue;

        /// <summary>預設保留天數（config.ini [Log] KeepDays 可覆寫；查不到/非正數時用此值）。</summary>
        public const int DefaultKeepDays = 180;

        /// <summary>一般紀錄（INFO）：統一文字格式一行 ＋ 主控台回音。</summary>
        public static void Log(string message)
        {
            Log(message, "INFO", null);
        }

        /// <summary>與 <see cref="Log(string)"/> 相同，但附帶批次識別碼（yyyyMMddHHmmssff），可關聯上下游同批事件。</summary>
        public static void Log(string message, string batchId)
        {
            Log(message, "INFO", batchId);
        }

        /// <summary>
        /// 一般紀錄（指定等級與批次識別碼）。level：INFO/WARN/ERROR/DEBUG；batchId 可為 null（統一格式中以「-」填位）。
        /// 統一格式：yyyy-MM-dd HH:mm:ss.fff|Service|level|batchId|escapedMessage。
        /// </summary>
        public static void Log(string message, string level, string batchId)
        {
            WriteLine(logFilePath, level, batchId, message);
            // The console echo uses second precision and the unescaped message; a console failure
            // is swallowed so it never affects file logging.
            try { Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: {message}"); } catch { }
        }

        /// <summary>錯誤紀錄：總是寫獨立 ErrLog（ERROR 等級）。</summary>
        public static void ErrLog(string message, string origin = "")
        {
            ErrLog(message, origin, null);
        }

        /// <summary>與 <see cref="ErrLog(string,string)"/> 相同，但附帶批次識別碼。</summary>
        public static void ErrLog(string message, string origin, string batchId)
        {
            // Example: ErrLog("x", "Scan") writes "[Scan] x". Unlike Log, error records are not
            // echoed to the console.
            string msg = string.IsNullOrEmpty(origin) ? message : "[" + origin + "] " + message;
            WriteLine(errLogFilePath, "ERROR", batchId, msg);
        }

        /// <summary>
        /// 跳脫（Escape）：將訊息序列化成不含真正換行的一行字串（統一格式靠此保持一行一事件）。
        /// <c>\</c>→<c>\\</c>、<c>|</c>→<c>\|</c>、CR/LF/CRLF→<c>\n</c>。
        /// </summary>
        public static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '|': sb.Append("\\|"); break;
                    case '\r':
                        // A CRLF pair and a lone CR both become the two characters backslash and
                        // n, so "a\r\nb" is written as a\nb on one line.
                        if (i + 1 < s.Length && s[i + 1] == '\n') i++; // CRLF → 消費掉多餘的 LF，只輸出一個 \n
                        sb.Append("\\n");
                        break;
                    case '\n': sb.Append("\\n"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>跳脫還原（Unescape）：<see cref="Escape"/> 的逆向。</summary>
        public static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    // Every escaped n comes back as Environment.NewLine, so original CR, LF and
                    // CRLF all return as the platform newline; a lone backslash at the very end is
                    // kept as is.
                    if (n == 'n') sb.Append(Environment.NewLine);
                    else sb.Append(n);   // \\ → \、\| → |
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static void WriteLine(string path, string level, string batchId, string message)
        {
            try
            {
                // Cleanup runs before the lock. CleanOldLogs itself calls Log and ErrLog, which
                // re-enter here, but CleanIfNewDay has already stamped today's date, so that
                // nested call returns at once.
                CleanIfNewDay();
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}|{Service}|{level}|{(string.IsNullOrWhiteSpace(batchId) ? "-" : batchId)}|{Escape(message)}";
                // The lock orders writers within this process only; FileShare.ReadWrite lets other
                // processes read, or append to, the same file at the same time.
                lock (_gate)
                {
                    AppendWithRetry(path, line);
                }
            }
            catch (Exception ex)
            {
                try { Console.WriteLine("寫入 log 檔案時發生錯誤：" + ex.Message); } catch { }
            }
        }

        private static void AppendWithRetry(string path, string line)
        {
            // IOExceptions on the first two attempts wait 50 ms and retry. A third failure escapes
            // the filter to WriteLine, which prints it to the console and drops the line.
            int attempt = 1;
            while (true)
            {
                try
                {
                    using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var sw = new StreamWriter(fs))
                    {
                        sw.WriteLine(line);
                        return;
                    }
                }
                catch (IOException) when (attempt < 3)
                {
                    // 檔案被其他程序短暫鎖住（如外部工具正讀取）：退一下再試
                    Thread.Sleep(50);
                    attempt++;
                }
            }
        }

        private static void CleanIfNewDay()
        {
            // _lastCleanDate starts at DateTime.MinValue, so the first write after startup always
            // triggers a cleanup, then at most one per calendar day.
            if (_lastCleanDate == DateTime.Today) return;
            _lastCleanDate = DateTime.Today;
            CleanOldLogs();
        }

        /// <summary>
        /// 清理文字 log 目錄（<see cref="logDir"/>）中超過保留天數（預設 <see cref="DefaultKeepDays"/>；
        /// config.ini [Log] KeepDays 可覆寫）的 log_* / ErrLog_* 檔。
        /// 每日首次寫 log 時由 <see cref="CleanIfNewDay"/> 自動觸發（常駐服務不重啟也會清）。
        /// 其他檔名的檔案不受影響。
        /// </summary>
        public static void CleanOldLogs()
        {
            try
            {
                int keepDays = DefaultKeepDays;
                try { keepDays = Utility.ConfigReader.GetInt("Log", "KeepDays", DefaultKeepDays); }
                catch { /* 讀設定失敗就用預設 */ }
                // A zero or negative KeepDays falls back to the 180-day default instead of
                // deleting every file.
                if (keepDays <= 0) keepDays = DefaultKeepDays;

                if (!Directory.Exists(logDir)) return;

                // Age is judged by last write time: with keepDays 180, a file last written 181
                // days ago is deleted. Files whose names match neither pattern are never
                // enumerated.
                DateTime cutoff = DateTime.Now.AddDays(-keepDays);
                var files = Directory.GetFiles(logDir, "log_*.txt")
                                     .Concat(Directory.GetFiles(logDir, "ErrLog_*.txt"));
                int deleted = 0;
                foreach (var f in files)
                {
                    try
                    {
                        if (File.GetLastWriteTime(f) < cutoff)
                        {
                            File.Delete(f);
                            deleted++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be deleted is reported through ErrLog and the loop
                        // moves on to the remaining files.
                        ErrLog("【刪除過期Log失敗】" + f + "：" + ex.Message, "CleanOldLogs");
                    }
                }
                if (deleted > 0)
                    Log($"已清除 {deleted} 個超過 {keepDays} 天的文字 Log 檔");
            }
            catch (Exception ex)
            {
                try { Console.WriteLine("清理 log 檔案時發生錯誤：" + ex.Message); } catch { }
            }
        }
    }
}
