/*
 * Dapper-based reads and writes for the three keyword-check tables: DbKeywordLog holds one row per
 * hit, DbKeywordCheckRun one row per run, and DbKeywordFinding one row per FindingKey with an
 * "Open"/"Resolved" status. EnsureTablesExists must have run once on a fresh database, because
 * none of the other methods create tables. Each method opens its own connection and disposes it on
 * return, so calls share no connection or transaction. The engine type changes only the
 * table-creation SQL; every other statement is the same text for both engines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using EvnoRio.DataAccess;
using EvnoRio.DbKeyword;

namespace EvnoRio.Repositories;

/// <summary>三张检测结果/状态表的数据访问（DbKeywordLog/Run/Finding）。</summary>
public class DbKeywordLogRepository
{
    private readonly IDatabaseProvider _dbProvider;
    /// <summary>
    /// Compared with "MSSQL" to choose T-SQL DDL; any other value gets the SQLite-style CREATE
    /// TABLE IF NOT EXISTS form.
    /// </summary>
    private readonly string _databaseType;

    /// <summary>
    /// A null for either argument throws ArgumentNullException; an empty databaseType is accepted
    /// and falls into the non-MSSQL branch.
    /// </summary>
    public DbKeywordLogRepository(IDatabaseProvider dbProvider, string databaseType)
    {
        _dbProvider = dbProvider ?? throw new ArgumentNullException(nameof(dbProvider));
        _databaseType = databaseType ?? throw new ArgumentNullException(nameof(databaseType));
    }

    /// <summary>无参构造</summary>
    public DbKeywordLogRepository()
    {
        // Reads type and connection string from Utility; if either is null or empty,
        // InvalidOperationException is thrown before any provider is built.
        _databaseType = Utility.DatabaseType;
        var connectionString = Utility.ConnectionString;
        if (string.IsNullOrEmpty(_databaseType) || string.IsNullOrEmpty(connectionString))
            throw new InvalidOperationException("Database configuration is missing.");
        _dbProvider = DataAccess.DatabaseFactory.CreateDatabaseProvider(_databaseType, connectionString);
    }

    /// <summary>
    /// 确认 DbKeyword 三表存在，不存在则建立。
    /// </summary>
    public void EnsureTablesExists()
    {
        using var connection = _dbProvider.GetConnection();
        connection.Open();

        // The OBJECT_ID check with type 'U' (user table) on SQL Server, and IF NOT EXISTS
        // elsewhere, make repeated calls no-ops. An existing table is left as it is, even if its
        // columns differ from this definition.
        var sqlLog = _databaseType == "MSSQL"
            ? @"IF OBJECT_ID(N'DbKeywordLog', N'U') IS NULL
                        CREATE TABLE DbKeywordLog (
                            RowId BIGINT IDENTITY(1,1) PRIMARY KEY,
                            TargetServer NVARCHAR(200),
                            TargetDatabase NVARCHAR(200),
                            TableName NVARCHAR(300),
                            ColumnName NVARCHAR(200),
                            RuleName NVARCHAR(200),
                            RuleType NVARCHAR(20),
                            Category NVARCHAR(20),
                            HitCount INT,
                            Sample NVARCHAR(400),
                            IsSampledScan INT DEFAULT 0,
                            CreateDate DATETIME,
                            SyncStatus INT DEFAULT 0)"
            : @"CREATE TABLE IF NOT EXISTS DbKeywordLog (
                        RowId INTEGER PRIMARY KEY AUTOINCREMENT,
                        TargetServer TEXT,
                        TargetDatabase TEXT,
                        TableName TEXT,
                        ColumnName TEXT,
                        RuleName TEXT,
                        RuleType TEXT,
                        Category TEXT,
                        HitCount INTEGER,
                        Sample TEXT,
                        IsSampledScan INTEGER DEFAULT 0,
                        CreateDate DATETIME,
                        SyncStatus INTEGER DEFAULT 0)";
        connection.Execute(sqlLog);

        // One row per check run, carrying its counts, a status and a message.
        var sqlRun = _databaseType == "MSSQL"
            ? @"IF OBJECT_ID(N'DbKeywordCheckRun', N'U') IS NULL
                        CREATE TABLE DbKeywordCheckRun (
                            RunId BIGINT IDENTITY(1,1) PRIMARY KEY,
                            StartTime DATETIME,
                            EndTime DATETIME,
                            TargetCount INT,
                            TableCount INT,
                            ColumnCount INT,
                            HitRuleCount INT,
                            Status NVARCHAR(20),
                            Message NVARCHAR(1000),
                            SyncStatus INT DEFAULT 0)"
            : @"CREATE TABLE IF NOT EXISTS DbKeywordCheckRun (
                        RunId INTEGER PRIMARY KEY AUTOINCREMENT,
                        StartTime DATETIME,
                        EndTime DATETIME,
                        TargetCount INTEGER,
                        TableCount INTEGER,
                        ColumnCount INTEGER,
                        HitRuleCount INTEGER,
                        Status TEXT,
                        Message TEXT,
                        SyncStatus INTEGER DEFAULT 0)";
        connection.Execute(sqlRun);

        // FindingKey is the primary key, so each key can have only one row; SaveFindings depends
        // on this for its update-then-insert.
        var sqlFinding = _databaseType == "MSSQL"
            ? @"IF OBJECT_ID(N'DbKeywordFinding', N'U') IS NULL
                        CREATE TABLE DbKeywordFinding (
                            FindingKey NVARCHAR(64) PRIMARY KEY,
                            TargetServer NVARCHAR(200),
                            TargetDatabase NVARCHAR(200),
                            TableName NVARCHAR(300),
                            ColumnName NVARCHAR(200),
                            RuleName NVARCHAR(200),
                            Category NVARCHAR(20),
                            FirstSeen DATETIME,
                            LastSeen DATETIME,
                            LastHitCount INT,
                            Status NVARCHAR(20),
                            ResolvedAt DATETIME NULL,
                            LastNotified DATETIME NULL)"
            : @"CREATE TABLE IF NOT EXISTS DbKeywordFinding (
                        FindingKey TEXT PRIMARY KEY,
                        TargetServer TEXT,
                        TargetDatabase TEXT,
                        TableName TEXT,
                        ColumnName TEXT,
                        RuleName TEXT,
                        Category TEXT,
                        FirstSeen DATETIME,
                        LastSeen DATETIME,
                        LastHitCount INTEGER,
                        Status TEXT,
                        ResolvedAt DATETIME NULL,
                        LastNotified DATETIME NULL)";
        connection.Execute(sqlFinding);
    }

    /// <summary>写入命中日志。</summary>
    public void InsertLog(DbKeywordLogEntry entry)
    {
        using var connection = _dbProvider.GetConnection();
        connection.Open();
        const string sql = @"INSERT INTO DbKeywordLog (TargetServer, TargetDatabase, TableName, ColumnName, RuleName, RuleType, Category,
                        HitCount, Sample, IsSampledScan, CreateDate, SyncStatus)
                  VALUES (@TargetServer, @TargetDatabase, @TableName, @ColumnName, @RuleName, @RuleType, @Category,
                        @HitCount, @Sample, @IsSampledScan, @CreateDate, 0)";
        // A null Sample is stored as an empty string and the bool IsSampledScan as 1 or 0 for the
        // integer column. RowId comes from the identity column, and the SQL always writes
        // SyncStatus as 0.
        connection.Execute(sql, new
        {
            entry.TargetServer,
            entry.TargetDatabase,
            entry.TableName,
            entry.ColumnName,
            entry.RuleName,
            entry.RuleType,
            entry.Category,
            entry.HitCount,
            Sample = entry.Sample ?? "",
            IsSampledScan = entry.IsSampledScan ? 1 : 0,
            entry.CreateDate
        });
    }

    /// <summary>写入单轮巡检运行记录。</summary>
    public void InsertRun(DbKeywordCheckRun run)
    {
        using var connection = _dbProvider.GetConnection();
        connection.Open();
        const string sql = @"INSERT INTO DbKeywordCheckRun (StartTime, EndTime, TargetCount, TableCount, ColumnCount, HitRuleCount, Status, Message, SyncStatus)
                  VALUES (@StartTime, @EndTime, @TargetCount, @TableCount, @ColumnCount, @HitRuleCount, @Status, @Message, 0)";
        // A null Status becomes "OK" and a null Message an empty string, the same values the class
        // defaults to. RunId is assigned by the database, and SyncStatus is written as 0.
        connection.Execute(sql, new
        {
            run.StartTime,
            run.EndTime,
            run.TargetCount,
            run.TableCount,
            run.ColumnCount,
            run.HitRuleCount,
            Status = run.Status ?? "OK",
            Message = run.Message ?? ""
        });
    }

    /// <summary>取指定时段内的巡检运行次数与汇总统计。</summary>
    public DbKeywordRunSummary GetRunSummary(DateTime periodStart, DateTime periodEndExclusive)
    {
        using var connection = _dbProvider.GetConnection();
        connection.Open();
        // The range is half-open: a run starting exactly at periodEndExclusive is left out, so
        // consecutive periods never count a run twice. With no matching rows, COUNT(*) still
        // yields one row with 0, and COALESCE turns the NULL sums into 0.
        const string sql = @"SELECT COUNT(*) AS RunCount,
                         COALESCE(SUM(TableCount), 0) AS TotalTableCount,
                         COALESCE(SUM(HitRuleCount), 0) AS TotalHitRuleCount
                  FROM DbKeywordCheckRun
                  WHERE StartTime >= @periodStart AND StartTime < @periodEndExclusive";
        // The ?? fallback returns a zeroed summary if no row comes back.
        return connection.QueryFirstOrDefault<DbKeywordRunSummary>(sql, new { periodStart, periodEndExclusive })
               ?? new DbKeywordRunSummary();
    }

    /// <summary>取指定时段内的所有命中明细日志。</summary>
    public List<DbKeywordLogEntry> GetLogs(DateTime periodStart, DateTime periodEndExclusive)
    {
        using var connection = _dbProvider.GetConnection();
        connection.Open();
        // Columns map by name onto DbKeywordLogEntry; newest rows come first.
        const string sql = @"SELECT * FROM DbKeywordLog
                  WHERE CreateDate >= @periodStart AND CreateDate < @periodEndExclusive
                  ORDER BY CreateDate DESC";
        // The collection expression copies the results into a List before the using disposes the
        // connection.
        return [.. connection.Query<DbKeywordLogEntry>(sql, new { periodStart, periodEndExclusive })];
    }

    /// <summary>取指定时段内的所有巡检运行记录。</summary>
    public List<DbKeywordCheckRun> GetRuns(DateTime periodStart, DateTime periodEndExclusive)
    {
        using var connection = _dbProvider.GetConnection();
        connection.Open();
        // Same half-open StartTime range as GetRunSummary, newest first.
        const string sql = @"SELECT RunId, StartTime, EndTime, TargetCount, TableCount, ColumnCount, HitRuleCount, Status, Message, SyncStatus
                  FROM DbKeywordCheckRun
                  WHERE StartTime >= @periodStart AND StartTime < @periodEndExclusive
                  ORDER BY StartTime DESC";
        return [.. connection.Query<DbKeywordCheckRun>(sql, new { periodStart, periodEndExclusive })];
    }

    /// <summary>取所有仍在 Open 状态的篡改发现。</summary>
    public List<DbKeywordFinding> GetOpenFindings()
    {
        using var connection = _dbProvider.GetConnection();
        connection.Open();
        const string sql = @"SELECT FindingKey, TargetServer, TargetDatabase, TableName, ColumnName, RuleName, Category,
                         FirstSeen, LastSeen, LastHitCount, Status, ResolvedAt, LastNotified
                  FROM DbKeywordFinding WHERE Status = @Status";
        // Matches only the exact string "Open"; rows with any other status, such as "Resolved",
        // are excluded.
        return [.. connection.Query<DbKeywordFinding>(sql, new { Status = "Open" })];
    }

    /// <summary>批量写入/更新篡改发现状态。</summary>
    public void SaveFindings(IEnumerable<DbKeywordFinding> findings)
    {
        // A null argument counts as empty, and an empty list returns before any connection is
        // opened.
        var list = findings?.ToList() ?? new List<DbKeywordFinding>();
        if (list.Count == 0)
            return;

        using var connection = _dbProvider.GetConnection();
        connection.Open();

        // All rows go through one transaction. If any statement throws, Commit is never reached
        // and disposing the uncommitted transaction rolls back every earlier row in the batch.
        using var transaction = connection.BeginTransaction();
        foreach (var finding in list)
        {
            const string sqlUpdate = @"UPDATE DbKeywordFinding SET TargetServer = @TargetServer, TargetDatabase = @TargetDatabase, TableName = @TableName,
                            ColumnName = @ColumnName, RuleName = @RuleName, Category = @Category, FirstSeen = @FirstSeen, LastSeen = @LastSeen,
                            LastHitCount = @LastHitCount, Status = @Status, ResolvedAt = @ResolvedAt, LastNotified = @LastNotified
                      WHERE FindingKey = @FindingKey";
            // The finding object itself is the parameter source, so its property names must match
            // the @ names. Zero affected rows means the key is not stored yet, so the insert below
            // adds it. Example: keys A (stored) and B (new) produce one update for A, then an
            // update and an insert for B.
            var affected = connection.Execute(sqlUpdate, finding, transaction);
            if (affected == 0)
            {
                const string sqlInsert = @"INSERT INTO DbKeywordFinding (FindingKey, TargetServer, TargetDatabase, TableName, ColumnName, RuleName, Category,
                                FirstSeen, LastSeen, LastHitCount, Status, ResolvedAt, LastNotified)
                          VALUES (@FindingKey, @TargetServer, @TargetDatabase, @TableName, @ColumnName, @RuleName, @Category,
                                @FirstSeen, @LastSeen, @LastHitCount, @Status, @ResolvedAt, @LastNotified)";
                connection.Execute(sqlInsert, finding, transaction);
            }
        }
        transaction.Commit();
    }

    /// <summary>删除早于指定时间的已修复篡改发现，返回删除行数。</summary>
    public int PurgeResolvedFindings(DateTime before)
    {
        using var connection = _dbProvider.GetConnection();
        connection.Open();
        // Deletes only rows whose status is "Resolved" and whose ResolvedAt is strictly earlier
        // than before. A NULL ResolvedAt never satisfies the comparison, so such rows stay.
        const string sql = @"DELETE FROM DbKeywordFinding WHERE Status = @Status AND ResolvedAt < @before";
        return connection.Execute(sql, new { Status = "Resolved", before });
    }
}

/// <summary>DbKeywordLog 表的一行命中日志，Dapper 映射目标。</summary>
public class DbKeywordLogEntry
{
    /// <summary>
    /// Assigned by the database; InsertLog does not send it.
    /// </summary>
    public long RowId { get; set; }
    public string TargetServer { get; set; } = string.Empty;
    public string TargetDatabase { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public string RuleName { get; set; } = string.Empty;
    public string RuleType { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public int HitCount { get; set; }
    public string Sample { get; set; } = string.Empty;
    /// <summary>
    /// Held as integer 1 or 0 in the table.
    /// </summary>
    public bool IsSampledScan { get; set; }
    public DateTime CreateDate { get; set; }
    /// <summary>
    /// InsertLog always writes 0 here.
    /// </summary>
    public int SyncStatus { get; set; }
}

/// <summary>DbKeywordCheckRun 表的一行巡检运行记录，Dapper 映射目标。</summary>
public class DbKeywordCheckRun
{
    /// <summary>
    /// Assigned by the database; InsertRun does not send it.
    /// </summary>
    public long RunId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public int TargetCount { get; set; }
    public int TableCount { get; set; }
    public int ColumnCount { get; set; }
    public int HitRuleCount { get; set; }
    /// <summary>
    /// Same "OK" value that InsertRun uses when Status is null.
    /// </summary>
    public string Status { get; set; } = "OK";
    public string Message { get; set; } = string.Empty;
    public int SyncStatus { get; set; }
}

/// <summary>指定时段内 DbKeywordCheckRun 的汇总统计，Dapper 映射目标。</summary>
public class DbKeywordRunSummary
{
    /// <summary>
    /// Filled through the column aliases of GetRunSummary; all three stay 0 for a period with no
    /// runs.
    /// </summary>
    public int RunCount { get; set; }
    public int TotalTableCount { get; set; }
    public int TotalHitRuleCount { get; set; }
}
