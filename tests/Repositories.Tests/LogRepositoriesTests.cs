/*
 * Tests that rows written by the LogWS and ScanWS log repositories are returned by the product's
 * LogRepository readers, by the YMonitor dashboard query and by the weekly HTML report. Each test
 * starts with TestDb.Create and then writes one row, reads it back and asserts on it. Db() builds
 * a new SQLite provider on EvnoRio.Utility.ConnectionString on every call, so writers and readers
 * use separate providers on the same database. The static constructor runs before any test, so
 * DateTime.Now and DateTime.Today in every test use the shifted zone.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Dapper;
using EvnoRio.DataAccess;
using EvnoRio.Enum;
using EvnoRio.Reports;
using EvnoRio.Repositories;
using ZoneEye.Module.Repositories;
using LogWS = ZoneEyeLogWS.Repositories;
using ScanWS = ZoneEyeScanWS.Repositories;

/// <summary>Each log writer of the absent services (001, 006) lands a row that the product's readers show.</summary>
public class LogRepositoriesTests
{
    // The product works in local time: these tests run in a zone whose day differs from UTC's at this hour.
    static LogRepositoriesTests()
    {
        // The POSIX sign is inverted: Etc/GMT-14 is UTC+14 and Etc/GMT+12 is UTC-12. At 10:00 UTC
        // the local time is 00:00 the next day. At 09:59 UTC it is 21:59 the day before. So the
        // local day never matches UTC's.
        Environment.SetEnvironmentVariable("TZ", DateTime.UtcNow.Hour >= 10 ? "Etc/GMT-14" : "Etc/GMT+12");
        // Clearing the cache makes TimeZoneInfo.Local read the new TZ. Without it, a local zone
        // cached before this point would stay in use.
        TimeZoneInfo.ClearCachedData();
    }

    static IDatabaseProvider Db() => DatabaseFactory.CreateDatabaseProvider("SQLite", EvnoRio.Utility.ConnectionString);
    static LogRepository Reader() => new LogRepository(Db(), "SQLite");

    static Task<string> WeeklyReport()
    {
        // ReportService embeds the chart script found beside the program; the build fetches it for the desktop program.
        string js = Path.Combine(AppContext.BaseDirectory, "Reports", "Assets", "chart.umd.min.js");
        // When the script is absent, a small file is written in its place so the report still has
        // a script to embed. A later test checks that this file's exact text ends up in the HTML.
        if (!File.Exists(js)) { Directory.CreateDirectory(Path.GetDirectoryName(js)); File.WriteAllText(js, "/* chart.js */"); }
        // The range is seven local days that end today. For example, if today is the 11th, it runs
        // from the 5th to the 11th, so rows stamped DateTime.Now fall inside it.
        return new ReportService(new ReportDataRepository(Db(), "SQLite")).GenerateWeeklyReportHtmlAsync(DateTime.Today.AddDays(-6), DateTime.Today);
    }

    [Fact]
    public void SysLogRowShowsInDashboardIntegrityList()
    {
        TestDb.Create();
        // The folder 'Site' is given a FolderTable entry before the log row that names it is
        // written.
        using (var c = Db().GetConnection()) c.Execute("INSERT INTO FolderTable(Folder, Path) VALUES ('Site', '/srv/site')");
        // The 12 is read back below as the FileCount column.
        new LogWS.SysLogRepository().InsertSysLog(SysLogType.完整性驗證成功, 12, 0, "Site", DateTime.Now);

        // YMonitor's own query, run on a form that is never shown.
        var monitor = (ZoneEye.YMonitor)FormatterServices.GetUninitializedObject(typeof(ZoneEye.YMonitor));
        // The object's constructor never ran. Suppressing finalization keeps the Form's finalizer
        // from running on this half-built object.
        GC.SuppressFinalize(monitor);
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        // Only _dbProvider is set before the private GetSysLogData is invoked on the bare object.
        typeof(ZoneEye.YMonitor).GetField("_dbProvider", Private).SetValue(monitor, Db());
        var rows = (DataTable)typeof(ZoneEye.YMonitor).GetMethod("GetSysLogData", Private).Invoke(monitor, null);

        Assert.Equal("12", rows.Rows[0]["FileCount"].ToString());
        Assert.Equal("", rows.Rows[0]["TimeCost"].ToString());
        Assert.Equal("Site", Reader().GetSysLogs().Single().Folder);
    }

    [Fact]
    public void CompareLogRowShowsInTodaysAnomalies()
    {
        TestDb.Create();
        new LogWS.CompareLogRepository().InsertCompareLog("Site", "/srv/site/a.aspx", "a.aspx", "Modified", DateTime.Now, SysLogType.即時監控有異動);
        Assert.Equal("a.aspx", Reader().GetRealCompareLogs().Single().FileName);
    }

    [Fact]
    public void ScanCompareLogRowShowsInIisAnomalyList()
    {
        TestDb.Create();
        new ScanWS.CompareLogRepository(Db(), "SQLite").InsertCompareLog("W3SVC1", "/logs/W3SVC1/u_ex1.log", "u_ex1.log", "Hash", DateTime.Now, "3");
        // The same row is listed when the argument is 1 and not listed when it is 0, so the
        // reader's argument filters the rows.
        Assert.Equal("u_ex1.log", Reader().GetCompareLogs(1).Single().FileName);
        Assert.Empty(Reader().GetCompareLogs(0));
    }

    [Fact]
    public async Task DiskLogRowIsReadBackAndReported()
    {
        TestDb.Create();
        new LogWS.DiskLogRepository().InsertDiskLog("C:", 777, true, DateTime.Now);
        Assert.Equal("777", Reader().GetDisksLogs().Single().AvailableSpace);
        // The report renders each disk as a table row, with the space in a cell of class num.
        Assert.Contains("<td>C:</td><td class=\"num\">777</td>", await WeeklyReport());
    }

    [Fact]
    public async Task WindowsLogRowIsReadBackAndReportedWithCharts()
    {
        TestDb.Create();
        new LogWS.WindowsLogRepository().InsertWindowsLog("Host", 12.5f, 40f, 1f, 2f, DateTime.Now);
        // 12.5 is exact in float, so it compares equal after being widened to double.
        Assert.Equal(12.5, Reader().GetWindowsLogs().Single().CPU);
        string html = await WeeklyReport();
        // The CPU chart data is a one-element array because only one sample is stored.
        Assert.Contains("[12.5]", html);
        Assert.Contains(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Reports", "Assets", "chart.umd.min.js")), html);
    }

    [Fact]
    public void WindowsEventLogRowIsReadBackOnItsDay()
    {
        TestDb.Create();
        var day = new DateTime(2026, 5, 11);
        // The event is stamped 10:00 on the fixed day, inside the half-open range from that
        // midnight to the next one.
        new LogWS.WindowsEventLogRepository().InsertEventLog("Security", 4625, "登入失敗", day.AddHours(10));
        var range = new DynamicParameters(new { startDate = day, endDate = day.AddDays(1) });
        Assert.Equal("4625", Reader().GetAllWindowsEventLogs(range).Single().EventNo);
        var recent = Reader().GetWindowsEventLogs().Single();
        Assert.Equal(("Security", "4625", "登入失敗"), (recent.Source, recent.EventNo, recent.Content));
    }

    [Fact]
    public void LogFileRowIsListed()
    {
        TestDb.Create();
        var repo = new LogWS.LogFileTableRepository();
        // The third argument is null, and the row is still listed.
        repo.InsertLogFileTable("W3SVC1", "u_ex1.log", null, "/logs/W3SVC1/u_ex1.log", DateTime.Today, DateTime.Now);
        var row = repo.GetAllLogFile().Single();
        Assert.Equal(("W3SVC1", "/logs/W3SVC1/u_ex1.log"), (row.Folder, row.FilePath));
    }

    [Fact]
    public void FileIntegrityListsProtectedFilesAndRecordsResult()
    {
        TestDb.Create();
        using var conn = Db().GetConnection();
        // The protected file is seeded with plain SQL. The same open connection is then used to
        // check what the repository wrote.
        conn.Execute("INSERT INTO ProtectedFiles(Folder, FilePath, Hash) VALUES ('Site', '/srv/site/a.aspx', 'ab12')");
        var repo = new ScanWS.FileIntegrityRepository();
        var file = repo.GetProtectedFiles().Single();
        repo.InsertIntegrityLog(file.Folder, file.FilePath, "OK", DateTime.Now);
        Assert.Equal("OK", conn.QuerySingle<string>("SELECT Status FROM IntegrityLog WHERE FilePath = '/srv/site/a.aspx'"));
    }
}
