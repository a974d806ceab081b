/*
 * Records and reads rows of the ActionLog table, where each row is one timed action tagged with a
 * batch, device and service. A caller runs EnsureTableExists once, then Insert when an action
 * starts, keeping the returned ActionId, and Complete with that id when it ends. GetByPeriod and
 * GetByBatch read rows back in time order, and GetLastResourceAlertTime derives the last sent
 * alert time from pairs of rows that share a BatchId. Each data method opens and disposes its own
 * connection. Statements that differ between engines are chosen by comparing the stored database
 * type with "MSSQL".
 */
using Dapper;
using System;
using System.Collections.Generic;
using EvnoRio.DataAccess;
using EvnoRio.Models;

namespace EvnoRio.Repositories
{
    /// <summary>動作歷程（回溯）資料表 ActionLog 存取。</summary>
    public class ActionLogRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        /// <summary>
        /// Compared case-sensitively with "MSSQL"; any other value selects the SQLite-style
        /// statements (AUTOINCREMENT, last_insert_rowid, CREATE ... IF NOT EXISTS).
        /// </summary>
        private readonly string _databaseType;

        /// <summary>
        /// A null argument throws ArgumentNullException, but an empty type string is accepted and
        /// then takes the non-MSSQL branch everywhere.
        /// </summary>
        public ActionLogRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider ?? throw new ArgumentNullException(nameof(dbProvider));
            _databaseType = databaseType ?? throw new ArgumentNullException(nameof(databaseType));
        }

        /// <summary>
        /// Builds the provider from the Utility settings. It throws InvalidOperationException when
        /// the database type or connection string is null or empty, before any connection is
        /// attempted.
        /// </summary>
        public ActionLogRepository()
        {
            _databaseType = Utility.DatabaseType;
            string connectionString = Utility.ConnectionString;
            if (string.IsNullOrEmpty(_databaseType) || string.IsNullOrEmpty(connectionString))
                throw new InvalidOperationException("Database configuration is missing.");
            _dbProvider = DatabaseFactory.CreateDatabaseProvider(_databaseType, connectionString);
        }

        /// <summary>建立資料表與索引（若不存在）。</summary>
        public void EnsureTableExists()
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // Both variants are idempotent, so running this at every start-up leaves an
                // existing table untouched. The SQL Server text limits of 2000 and 100 characters
                // are the limits Truncate enforces on Target, Message and ErrorCode.
                string createTableQuery = _databaseType == "MSSQL"
                    ? @"IF OBJECT_ID(N'ActionLog', N'U') IS NULL
                        CREATE TABLE ActionLog (
                            ActionId   BIGINT IDENTITY(1,1) PRIMARY KEY,
                            BatchId    NVARCHAR(64)  NOT NULL,
                            DeviceID   NVARCHAR(50)  NOT NULL,
                            Service    NVARCHAR(20)  NOT NULL,
                            Action     NVARCHAR(40)  NOT NULL,
                            Target     NVARCHAR(2000) NULL,
                            ItemCount  INT NULL,
                            StartTime  DATETIME NOT NULL,
                            EndTime    DATETIME NULL,
                            DurationMs BIGINT NULL,
                            Result     NVARCHAR(10)  NOT NULL,
                            ErrorCode  NVARCHAR(100) NULL,
                            Message    NVARCHAR(2000) NULL,
                            CreateDate DATETIME NOT NULL DEFAULT GETDATE(),
                            SyncStatus INT NOT NULL DEFAULT 0)"
                    : @"CREATE TABLE IF NOT EXISTS ActionLog (
                        ActionId   INTEGER PRIMARY KEY AUTOINCREMENT,
                        BatchId    TEXT    NOT NULL,
                        DeviceID   TEXT    NOT NULL,
                        Service    TEXT    NOT NULL,
                        Action     TEXT    NOT NULL,
                        Target     TEXT,
                        ItemCount  INTEGER,
                        StartTime  DATETIME NOT NULL,
                        EndTime    DATETIME,
                        DurationMs INTEGER,
                        Result     TEXT    NOT NULL,
                        ErrorCode  TEXT,
                        Message    TEXT,
                        CreateDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                        SyncStatus INTEGER NOT NULL DEFAULT 0)";
                connection.Execute(createTableQuery);

                // Indexes are created after the table statement because they reference it. On SQL
                // Server each index is guarded by a sys.indexes lookup, while SQLite supports IF
                // NOT EXISTS directly. StartTime serves GetByPeriod, and BatchId serves GetByBatch
                // and the join in GetLastResourceAlertTime.
                if (_databaseType == "MSSQL")
                {
                    connection.Execute(@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ActionLog_StartTime' AND object_id = OBJECT_ID(N'ActionLog'))
                                        CREATE INDEX IX_ActionLog_StartTime ON ActionLog(StartTime)");
                    connection.Execute(@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ActionLog_BatchId' AND object_id = OBJECT_ID(N'ActionLog'))
                                        CREATE INDEX IX_ActionLog_BatchId ON ActionLog(BatchId)");
                    connection.Execute(@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ActionLog_SyncStatus' AND object_id = OBJECT_ID(N'ActionLog'))
                                        CREATE INDEX IX_ActionLog_SyncStatus ON ActionLog(SyncStatus)");
                }
                else
                {
                    connection.Execute("CREATE INDEX IF NOT EXISTS IX_ActionLog_StartTime ON ActionLog(StartTime)");
                    connection.Execute("CREATE INDEX IF NOT EXISTS IX_ActionLog_BatchId ON ActionLog(BatchId)");
                    connection.Execute("CREATE INDEX IF NOT EXISTS IX_ActionLog_SyncStatus ON ActionLog(SyncStatus)");
                }
            }
        }

        /// <summary>寫入一筆動作（開始時可先寫半成品，結束時再 Complete）。</summary>
        public long Insert(ActionLogEntry e)
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // The insert and the identity read run as one command on the same connection, so
                // SCOPE_IDENTITY or last_insert_rowid returns the ActionId of this row. SyncStatus
                // is always written as 0, whatever the entry holds.
                string query = _databaseType == "MSSQL"
                    ? @"INSERT INTO ActionLog (BatchId, DeviceID, Service, Action, Target, ItemCount, StartTime, EndTime, DurationMs, Result, ErrorCode, Message, CreateDate, SyncStatus)
                    VALUES (@BatchId, @DeviceID, @Service, @Action, @Target, @ItemCount, @StartTime, @EndTime, @DurationMs, @Result, @ErrorCode, @Message, @CreateDate, 0);
                    SELECT CAST(SCOPE_IDENTITY() AS BIGINT);"
                    : @"INSERT INTO ActionLog (BatchId, DeviceID, Service, Action, Target, ItemCount, StartTime, EndTime, DurationMs, Result, ErrorCode, Message, CreateDate, SyncStatus)
                    VALUES (@BatchId, @DeviceID, @Service, @Action, @Target, @ItemCount, @StartTime, @EndTime, @DurationMs, @Result, @ErrorCode, @Message, @CreateDate, 0);
                    SELECT last_insert_rowid();";
                // Long text is cut before sending; for example, a 2500-character Message is stored
                // as its first 2000 characters. CreateDate comes from the local clock here rather
                // than from the column default. EndTime, DurationMs and Result may be provisional
                // values that Complete later overwrites.
                return connection.ExecuteScalar<long>(query, new
                {
                    e.BatchId,
                    e.DeviceID,
                    e.Service,
                    e.Action,
                    Target = Truncate(e.Target, MaxTextLength),
                    e.ItemCount,
                    e.StartTime,
                    e.EndTime,
                    e.DurationMs,
                    e.Result,
                    ErrorCode = Truncate(e.ErrorCode, 100),
                    Message = Truncate(e.Message, MaxTextLength),
                    CreateDate = DateTime.Now
                });
            }
        }

        /// <summary>完成一筆動作列（更新結果與時間；null 欄位不覆蓋原值）。</summary>
        public void Complete(long actionId, string result, DateTime endTime, long durationMs,
            int? itemCount, string errorCode, string message)
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // Result, EndTime and DurationMs are always overwritten, while the COALESCE
                // columns keep their stored value when the argument is null. For example,
                // Complete(id, "OK", end, 1200, null, null, null) leaves an earlier ItemCount of 5
                // in place. An actionId with no row updates nothing and raises no error.
                string query = @"UPDATE ActionLog
                     SET Result = @Result, EndTime = @EndTime, DurationMs = @DurationMs,
                         ItemCount = COALESCE(@ItemCount, ItemCount),
                         ErrorCode = COALESCE(@ErrorCode, ErrorCode),
                         Message   = COALESCE(@Message, Message)
                   WHERE ActionId = @ActionId";
                // Truncate returns null for null input, so COALESCE still sees null and keeps the
                // old ErrorCode or Message.
                connection.Execute(query, new
                {
                    ActionId = actionId,
                    Result = result,
                    EndTime = endTime,
                    DurationMs = durationMs,
                    ItemCount = itemCount,
                    ErrorCode = Truncate(errorCode, 100),
                    Message = Truncate(message, MaxTextLength)
                });
            }
        }

        /// <summary>取結算區間內的全部列（StartTime >= start AND StartTime < end，依時間序）。</summary>
        public List<ActionLogEntry> GetByPeriod(DateTime periodStart, DateTime periodEndExclusive)
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // The range is half-open. With a start at one midnight and an end at the next, a
                // row starting exactly at the next midnight belongs to the following period.
                // ActionId breaks ties between equal StartTime values so the order is stable.
                string query = @"SELECT * FROM ActionLog
                   WHERE StartTime >= @periodStart AND StartTime < @periodEndExclusive
                   ORDER BY StartTime, ActionId";
                return connection.Query<ActionLogEntry>(query, new { periodStart, periodEndExclusive }).AsList();
            }
        }

        /// <summary>取單一掃描批次的全部列（依時間序）。</summary>
        public List<ActionLogEntry> GetByBatch(string batchId)
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // Returns an empty list when no row has this BatchId.
                string query = "SELECT * FROM ActionLog WHERE BatchId = @batchId ORDER BY StartTime, ActionId";
                return connection.Query<ActionLogEntry>(query, new { batchId }).AsList();
            }
        }

        /// <summary>
        /// 最近一次送出資源告警的時間（某服務某類告警 target）。
        /// 只從 Result = 'OK' 的 MailResourceAlert（真有寄出)取，靠 BatchId join 同批次的 ResourceFastPoll
        /// 比對其 Target。
        /// 無紀錄回 null。
        /// </summary>
        public DateTime? GetLastResourceAlertTime(string service, string target)
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // In this self-join, m is the alert row and p is any row of the same batch. Only
                // p's Target is compared, and only m's EndTime counts. With no matching pair, MAX
                // yields NULL, which ends in the null return below.
                string query = @"SELECT MAX(m.EndTime)
                    FROM ActionLog m
                    JOIN ActionLog p ON p.BatchId = m.BatchId
                   WHERE m.Service = @service AND m.Action = 'MailResourceAlert' AND m.Result = 'OK'
                     AND p.Action = 'ResourceFastPoll' AND p.Target = @target";
                // SQL Server returns a date value, which is used as is; SQLite keeps DATETIME as
                // text, which is parsed, and null or unparsable text yields null.
                object last = connection.ExecuteScalar<object>(query, new { service, target });
                if (last is DateTime d) return d;
                // The as-cast yields null for any value that is neither DateTime nor string, and
                // TryParse on null fails, so such values also give null.
                return DateTime.TryParse(last as string, out var t) ? t : (DateTime?)null;
            }
        }

        // Target/Message 過長時截斷。上限對應 DDL 型別。
        public const int MaxTextLength = 2000;
        /// <summary>
        /// Keeps the first max characters; with max 100, a 150-character ErrorCode becomes its
        /// first 100. Strings at or under the limit, and null, pass through unchanged.
        /// </summary>
        private static string Truncate(string s, int max = MaxTextLength) => s == null ? null : (s.Length > max ? s.Substring(0, max) : s);
    }
}
