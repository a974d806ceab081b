/*
 * Fetches report data by half-open date range from the event, disk, system-resource and
 * keyword-check log tables, plus the disk thresholds, and maps each row onto a small class below.
 * Every method takes its own connection from the provider and lets Dapper open and close it, with
 * the default buffered query loading all rows before the using disposes the connection. The two
 * keyword-check readers first test whether their table exists and return an empty sequence if it
 * does not; the other tables are queried without that test. The three log readers hold the same
 * SQL text in both database branches, so any edit has to be made in each.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using EvnoRio.DataAccess;

namespace EvnoRio.Repositories;

/// <summary>巡检 HTML 报告取数访问层（EventLog/DisksLog/WindowsLog/DbKeywordLog/DbKeywordCheckRun + DiskTable），与报告渲染解耦。</summary>
public class ReportDataRepository
{
    private readonly IDatabaseProvider _dbProvider;
    private readonly string _databaseType;

    /// <summary>
    /// A null for either argument throws ArgumentNullException.
    /// </summary>
    public ReportDataRepository(IDatabaseProvider dbProvider, string databaseType)
    {
        _dbProvider = dbProvider ?? throw new ArgumentNullException(nameof(dbProvider));
        _databaseType = databaseType ?? throw new ArgumentNullException(nameof(databaseType));
    }

    /// <summary>无参构造</summary>
    public ReportDataRepository()
    {
        // Fails with InvalidOperationException if Utility supplies no database type or connection
        // string.
        _databaseType = Utility.DatabaseType;
        var connectionString = Utility.ConnectionString;
        if (string.IsNullOrEmpty(_databaseType) || string.IsNullOrEmpty(connectionString))
            throw new InvalidOperationException("Database configuration is missing.");
        _dbProvider = DataAccess.DatabaseFactory.CreateDatabaseProvider(_databaseType, connectionString);
    }

    /// <summary>读取指定时段内的事件日志。</summary>
    public IEnumerable<ReportEventLogEntry> GetEventLogs(DateTime startDate, DateTime endDateExclusive)
    {
        using var connection = _dbProvider.GetConnection();
        // The end bound is exclusive: a row stamped exactly at endDateExclusive belongs to the
        // next period, so back-to-back reports never repeat a row.
        DynamicParameters param = new();
        param.Add("@startDate", startDate);
        param.Add("@endDate", endDateExclusive);

        string sql;
        // Both branches carry identical SQL.
        if (_databaseType == "MSSQL")
        {
            sql = @"SELECT *
                        FROM EventLog
                        WHERE (CreateDate >= @startDate AND CreateDate < @endDate)
                        ORDER BY CreateDate DESC";
        }
        else
        {
            sql = @"SELECT *
                        FROM EventLog
                        WHERE (CreateDate >= @startDate AND CreateDate < @endDate)
                        ORDER BY CreateDate DESC";
        }

        // The returned sequence is already fully read, so the caller can enumerate it after this
        // method's connection has been disposed.
        return connection.Query<ReportEventLogEntry>(sql, param);
    }

    /// <summary>读取指定时段内的磁盘日志。</summary>
    public IEnumerable<ReportDisksLogEntry> GetDisksLogs(DateTime startDate, DateTime endDateExclusive)
    {
        using var connection = _dbProvider.GetConnection();
        DynamicParameters param = new();
        param.Add("@startDate", startDate);
        param.Add("@endDate", endDateExclusive);

        string sql;
        if (_databaseType == "MSSQL")
        {
            sql = @"SELECT *
                        FROM DisksLog
                        WHERE (CreateDate >= @startDate AND CreateDate < @endDate)
                        ORDER BY CreateDate DESC";
        }
        else
        {
            sql = @"SELECT *
                        FROM DisksLog
                        WHERE (CreateDate >= @startDate AND CreateDate < @endDate)
                        ORDER BY CreateDate DESC";
        }

        return connection.Query<ReportDisksLogEntry>(sql, param);
    }

    /// <summary>读取指定时段内的操作系统资源日志。</summary>
    public IEnumerable<ReportWindowsLogEntry> GetWindowsLogs(DateTime startDate, DateTime endDateExclusive)
    {
        using var connection = _dbProvider.GetConnection();
        DynamicParameters param = new();
        param.Add("@startDate", startDate);
        param.Add("@endDate", endDateExclusive);

        string sql;
        if (_databaseType == "MSSQL")
        {
            sql = @"SELECT *
                        FROM WindowsLog
                        WHERE (CreateDate >= @startDate AND CreateDate < @endDate)
                        ORDER BY CreateDate DESC";
        }
        else
        {
            sql = @"SELECT *
                        FROM WindowsLog
                        WHERE (CreateDate >= @startDate AND CreateDate < @endDate)
                        ORDER BY CreateDate DESC";
        }

        return connection.Query<ReportWindowsLogEntry>(sql, param);
    }

    /// <summary>读取所有磁盘监控目标的火线阈值。</summary>
    public IEnumerable<ReportDiskFireLineEntry> GetDiskFireLines()
    {
        using var connection = _dbProvider.GetConnection();
        // No filter: every DiskTable row is returned, with only Subject and FireLine.
        const string sql = "SELECT Subject, FireLine FROM DiskTable";
        return connection.Query<ReportDiskFireLineEntry>(sql);
    }

    /// <summary>读取指定时段内的数据库关键字核查明细。</summary>
    public IEnumerable<ReportDbKeywordLogEntry> GetDbKeywordLogs(DateTime startDate, DateTime endDateExclusive)
    {
        using var connection = _dbProvider.GetConnection();
        // Lets the report render on a database where the keyword-check tables were never created;
        // in that case it gets an empty sequence instead of an SQL error.
        if (!TableExists(connection, "DbKeywordLog"))
            return Enumerable.Empty<ReportDbKeywordLogEntry>();

        DynamicParameters param = new();
        param.Add("@startDate", startDate);
        param.Add("@endDate", endDateExclusive);

        // Selects only the columns that ReportDbKeywordLogEntry holds, newest first.
        const string sql = @"SELECT TableName, ColumnName, RuleName, Category, HitCount, Sample, IsSampledScan, CreateDate
                           FROM DbKeywordLog
                           WHERE CreateDate >= @startDate AND CreateDate < @endDate
                           ORDER BY CreateDate DESC";
        return connection.Query<ReportDbKeywordLogEntry>(sql, param);
    }

    /// <summary>读取指定时段内的数据库关键字核查运行记录。</summary>
    public IEnumerable<ReportDbKeywordRunEntry> GetDbKeywordRuns(DateTime startDate, DateTime endDateExclusive)
    {
        using var connection = _dbProvider.GetConnection();
        // Same guard as GetDbKeywordLogs, for the run table.
        if (!TableExists(connection, "DbKeywordCheckRun"))
            return Enumerable.Empty<ReportDbKeywordRunEntry>();

        DynamicParameters param = new();
        param.Add("@startDate", startDate);
        param.Add("@endDate", endDateExclusive);

        // Filters on StartTime, not CreateDate, since the run table has no CreateDate column.
        const string sql = @"SELECT StartTime, TableCount, HitRuleCount
                           FROM DbKeywordCheckRun
                           WHERE StartTime >= @startDate AND StartTime < @endDate
                           ORDER BY StartTime DESC";
        return connection.Query<ReportDbKeywordRunEntry>(sql, param);
    }

    /// <summary>
    /// On SQL Server, looks the name up in sys.tables, which matches a table of that name in any
    /// schema of the current database; otherwise in sqlite_master, restricted to type 'table'. Uses
    /// the caller's connection, which ExecuteScalar opens if it is closed.
    /// </summary>
    private bool TableExists(IDbConnection connection, string tableName)
    {
        var sql = _databaseType == "MSSQL"
            ? @"SELECT COUNT(*) FROM sys.tables WHERE name = @name"
            : @"SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name = @name";
        var count = connection.ExecuteScalar<int>(sql, new { name = tableName });
        // Any count above zero counts as the table existing.
        return count > 0;
    }
}

/// <summary>EventLog 表一行；HTML 报告取数映射目标。</summary>
public class ReportEventLogEntry
{
    /// <summary>发生日期。</summary>
    public DateTime CreateDate { get; set; }
    /// <summary>事件编号。</summary>
    public string No { get; set; } = string.Empty;
    /// <summary>事件内容。</summary>
    public string Content { get; set; } = string.Empty;
}

/// <summary>DisksLog 表一行；磁盘监控数据映射目标。</summary>
public class ReportDisksLogEntry
{
    /// <summary>日期。</summary>
    public DateTime CreateDate { get; set; }
    /// <summary>状态。</summary>
    public bool Status { get; set; }
    /// <summary>磁盘标识，如「C:」。</summary>
    public string Subject { get; set; } = string.Empty;
    /// <summary>可用空间。</summary>
    public string AvailableSpace { get; set; } = string.Empty;
}

/// <summary>WindowsLog 表一行；系统资源使用情况映射目标。</summary>
public class ReportWindowsLogEntry
{
    /// <summary>主题。</summary>
    public string? Subject { get; set; }
    /// <summary>CPU 使用率。</summary>
    public double CPU { get; set; }
    /// <summary>内存使用率。</summary>
    public double Memory { get; set; }
    /// <summary>网络发送流量。</summary>
    public double NetworkSent { get; set; }
    /// <summary>网络接收流量。</summary>
    public double NetworkReceived { get; set; }
    /// <summary>采集日期。</summary>
    public DateTime CreateDate { get; set; }
}

/// <summary>DiskTable 表火线阈值行；用于在报告中判断磁盘是否超限。</summary>
public class ReportDiskFireLineEntry
{
    /// <summary>磁盘卷标，如「C:」。</summary>
    public string Subject { get; set; } = string.Empty;
    /// <summary>火线阈值。</summary>
    public double FireLine { get; set; }
}

/// <summary>DbKeywordLog 表的一行命中日志，报告取数用。</summary>
public class ReportDbKeywordLogEntry
{
    public string TableName { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public string RuleName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public int HitCount { get; set; }
    public string Sample { get; set; } = string.Empty;
    /// <summary>
    /// Read from the integer 1 or 0 column of DbKeywordLog.
    /// </summary>
    public bool IsSampledScan { get; set; }
    public DateTime CreateDate { get; set; }
}

/// <summary>DbKeywordCheckRun 表的一行巡检运行记录，报告取数用。</summary>
public class ReportDbKeywordRunEntry
{
    /// <summary>
    /// Only the three columns GetDbKeywordRuns selects.
    /// </summary>
    public DateTime StartTime { get; set; }
    public int TableCount { get; set; }
    public int HitRuleCount { get; set; }
}
