/*
 * Runs one cycle of the sync worker against an HttpListener on a free loopback port that plays the
 * central console, then checks both sides: what the console recorded and what the local SQLite
 * database holds afterwards. Prepare builds a fresh database through TestDb, points SyncSetting at
 * the console and fills every local log table. RunCycle then wires the worker through the
 * program's own service registration and runs it once under a given license. FakeConsole answers
 * according to the API key, an endpoint chosen to be missing and an optional settings payload, and
 * keeps each request with the status it got. ListLogger collects formatted log lines so a test can
 * look for an error.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Dapper;
using EvnoRio;
using EvnoRio.Models;
using EvnoRio.Repositories;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZoneEyeDataSync;

/// <summary>One sync cycle of ZoneEyeDataSync (the worker's RunCycleAsync) against a recording console on 127.0.0.1.</summary>
public class DataSyncTests
{
    /// <summary>
    /// The only API key FakeConsole accepts; any other X-API-Key header gets 401.
    /// </summary>
    const string Key = "test-key-1";

    // Upload endpoint → local table it carries.
    static readonly (string Endpoint, string Table)[] Uploads =
    {
        ("windowslogs", "WindowsLog"), ("eventlogs", "EventLog"), ("disklogs", "DisksLog"), ("comparelogs", "CompareLog"),
        ("syslogs", "SysLog"), ("oseventlogs", "WindowsEventLog"), ("actionlogs", "ActionLog"), ("dbkeywordruns", "DbKeywordCheckRun"),
        ("dbkeywordlogs", "DbKeywordLog"), ("weblogruns", "WebLogCheckRun"), ("webaccesslogs", "WebAccessLog"),
    };

    /// <summary>
    /// Utility.ConnectionString is set by TestDb.Create, so this opens whichever database the last
    /// Prepare made.
    /// </summary>
    static SqliteConnection Db() => new SqliteConnection(Utility.ConnectionString);

    /// <summary>A database with rows in every local log table and SyncSetting pointing at the console.</summary>
    static void Prepare(FakeConsole console, string apiKey = Key, bool enabled = true)
    {
        // Each call makes a new database file and repoints Utility at it, so a second Prepare in
        // one test starts over with fresh, unsynced rows.
        TestDb.Create();
        var sync = new SyncSettingRepository();
        sync.EnsureTableExists();
        // The console's base URL with a trailing slash; apiKey lets a test store a key that the
        // console will refuse.
        sync.UpsertSyncSetting(new SyncSetting { ApiUrl = console.Url + "/", ApiKey = apiKey });
        sync.SetSyncEnabled(enabled);
        var actionLog = new ActionLogRepository();
        actionLog.EnsureTableExists();
        // Two actions, one finished and one still Running; Count leaves the Running one out, so
        // ActionLog expects exactly one uploaded row.
        actionLog.Insert(new ActionLogEntry { BatchId = "b", DeviceID = "d", Service = "ZoneEye", Action = "Login", Result = "OK", StartTime = DateTime.Now, CreateDate = DateTime.Now });
        actionLog.Insert(new ActionLogEntry { BatchId = "b", DeviceID = "d", Service = "ZoneEye", Action = "Scan", Result = "Running", StartTime = DateTime.Now, CreateDate = DateTime.Now });
        // The keyword and web-log tables filled below are made through their repositories before
        // the raw inserts reach them.
        new DbKeywordLogRepository().EnsureTablesExists();
        new WebLogRepository().EnsureTables();
        using var db = Db();
        // WindowsLog gets two rows and every other table gets one; the keyword and web-log rows
        // start with SyncStatus 0.
        db.Execute(@"
            INSERT INTO WindowsLog (Subject, CPU, Memory, NetworkSent, NetworkReceived, CreateDate) VALUES ('s', 1, 2, 3, 4, '2025-01-01 10:00:00'), ('s', 5, 6, 7, 8, '2025-01-01 10:05:00');
            INSERT INTO EventLog (No, Content, CreateDate) VALUES ('3000', 'login', '2025-01-01 10:00:00');
            INSERT INTO DisksLog (Subject, AvailableSpace, Status, CreateDate) VALUES ('C:', 1024, 1, '2025-01-01 10:00:00');
            INSERT INTO CompareLog (Folder, FilePath, FileName, ErrType, LogType, CreateDate) VALUES ('f', '/f/a.txt', 'a.txt', 'Modify', 1, '2025-01-01 10:00:00');
            INSERT INTO SysLog (Folder, FileCount, MatchFail, TimeCost, LogType, CreateDate) VALUES ('f', 10, 1, 1.5, 1, '2025-01-01 10:00:00');
            INSERT INTO WindowsEventLog (Source, EventNo, Content, CreateDate) VALUES ('Security', 4625, 'fail', '2025-01-01 10:00:00');
            INSERT INTO DbKeywordCheckRun (StartTime, EndTime, TargetCount, TableCount, ColumnCount, HitRuleCount, Status, Message, SyncStatus) VALUES ('2025-01-01 10:00:00', '2025-01-01 10:01:00', 1, 2, 3, 1, 'OK', '', 0);
            INSERT INTO DbKeywordLog (TargetServer, TargetDatabase, TableName, ColumnName, RuleName, RuleType, Category, HitCount, Sample, CreateDate, SyncStatus) VALUES ('s', 'd', 't', 'c', 'r', 'Keyword', 'Tamper', 2, 'x', '2025-01-01 10:00:00', 0);
            INSERT INTO WebLogCheckRun (SiteKey, SiteName, StartTime, EndTime, Lines, BytesRead, BytesHashed, CpuMs, LagSeconds, Findings, IntegrityAlerts, Status, SyncStatus) VALUES ('k', 'site', '2025-01-01 10:00:00', '2025-01-01 10:01:00', 5, 500, 500, 3, 0, 1, 0, 'OK', 0);
            INSERT INTO WebAccessLog (RunId, SiteKey, SiteName, ClientIp, Signal, RuleName, Severity, HitCount, FirstTime, LastTime, Sample, InScanWindow, CreateDate, SyncStatus) VALUES (1, 'k', 'site', '10.0.0.1', 'Attack', 'sqli', 'High', 3, '2025-01-01 10:00:00', '2025-01-01 10:01:00', 'x', 1, '2025-01-01 10:01:00', 0);");
    }

    // Rows the cycle must send (an action still running waits until it has finished).
    static int Count(string table) { using var db = Db(); return db.ExecuteScalar<int>($"SELECT COUNT(*) FROM {table}" + (table == "ActionLog" ? " WHERE Result <> 'Running'" : "")); }

    /// <summary>
    /// A valid, non-perpetual license, used by RunCycle unless a test passes another one.
    /// </summary>
    static readonly LicenseInfo Subscription = new() { IsValid = true, IsPerpetual = false };

    static async Task RunCycle(ListLogger log = null, LicenseInfo license = null)
    {
        var services = new ServiceCollection();
        // Log lines reach the given ListLogger only; with none, logging is registered without
        // providers.
        services.AddLogging(b => { if (log != null) b.AddProvider(log); });
        Program.AddSyncServices(services);
        using var sp = services.BuildServiceProvider();
        // The worker is built by hand and RunCycleAsync is awaited directly, so exactly one cycle
        // runs and the test goes on only after it has finished.
        await new DataSyncWorker(sp.GetRequiredService<IServiceScopeFactory>(), sp.GetRequiredService<ILogger<DataSyncWorker>>()).RunCycleAsync(license ?? Subscription);
    }

    [Fact]
    public async Task OneCycle_SendsEveryLogTable_AndMarksRowsSynced()
    {
        using var console = new FakeConsole(Key);
        Prepare(console);

        await RunCycle();

        // Every endpoint must get exactly as many rows as its table holds, and no table may be
        // empty; the endpoint name is the failure message.
        foreach (var (endpoint, table) in Uploads)
            Assert.True(Count(table) > 0 && console.RowsReceived(endpoint) == Count(table), endpoint);
        // After Clear, a second cycle on the same database must upload nothing, which shows that
        // the first cycle marked each sent row as synced.
        console.Clear();
        await RunCycle();
        Assert.All(Uploads, u => Assert.Equal(0, console.RowsReceived(u.Endpoint)));
    }

    [Fact]
    public async Task OneCycle_ReportsHostSettings()
    {
        using var console = new FakeConsole(Key);
        Prepare(console);

        await RunCycle();

        // Single fails if the report is sent zero times or more than once; the machine name is
        // escaped as it appears in the path.
        var report = console.Requests.Single(r => r.Path == $"/api/HostSettings/{Uri.EscapeDataString(Environment.MachineName)}/report");
        using var body = JsonDocument.Parse(report.Body);
        // No settings were pulled, because Settings is null and the console answers a settings GET
        // with 404, so 90 is the value the fresh database holds.
        Assert.Equal(90, body.RootElement.GetProperty("cpuThreshold").GetInt32());
        Assert.True(body.RootElement.GetProperty("dataSyncEnabled").GetBoolean());
    }

    [Fact]
    public async Task PulledSettings_AreApplied_OnlyWhenNewerThanLocal()
    {
        using var console = new FakeConsole(Key);
        Prepare(console);
        // updatedAt must be newer than anything the fresh database holds, as the asserts below
        // require; eventIDs arrives as a comma string and is read back as an int array.
        console.Settings = @"{""cpuThreshold"":70,""memoryThreshold"":60,""receiveMail"":""ops@example.com"",""eventIDs"":""4624,4625"",
            ""windowsCheckerEnabled"":true,""dataSyncEnabled"":true,""dbKeywordCheckerEnabled"":true,""dbKeywordCheckPeriodMinutes"":30,
            ""dbKeywordScanWindowStart"":""01:00"",""dbKeywordScanWindowEnd"":""05:00"",
            ""dbKeywordRulesJson"":""[{\""RuleName\"":\""r1\"",\""Pattern\"":\""evil\""}]"",""updatedAt"":""2030-01-01T00:00:00""}";

        await RunCycle();

        var info = new BasicInfoRepository().GetBasicInfo();
        Assert.Equal((70, 60, "ops@example.com"), (info.CpuThreshold, info.MemoryThreshold, info.ReceiveMail));
        Assert.Equal(new[] { 4624, 4625 }, info.EventIDs);
        Assert.Equal(new DateTime(2030, 1, 1), info.SettingsUpdatedAt);
        Assert.True(new RunServicesRepository().GetEnabled("WindowsChecker"));
        // IISLogChecker does not appear in the payload and is expected to stay disabled.
        Assert.False(new RunServicesRepository().GetEnabled("IISLogChecker"));
        var dbKeyword = new DbKeywordCheckConfigRepository();
        Assert.True(dbKeyword.IsCheckerEnabled());
        Assert.Equal((30, "01:00", "05:00"), (dbKeyword.GetSetting().CheckPeriodMinutes, dbKeyword.GetSetting().ScanWindowStart, dbKeyword.GetSetting().ScanWindowEnd));
        // Rules pulled from the console are stored with Source Central; the rule JSON arrives as
        // an escaped string nested inside the settings JSON.
        Assert.Equal("evil", dbKeyword.GetRules().Single(r => r.Source == "Central").Pattern);

        // Same version again: the local settings are not overwritten.
        console.Settings = console.Settings.Replace(@"""cpuThreshold"":70", @"""cpuThreshold"":50");
        // Only cpuThreshold changes while updatedAt stays the same, so the local value 70 must
        // survive.
        await RunCycle();
        Assert.Equal(70, new BasicInfoRepository().GetBasicInfo().CpuThreshold);
    }

    [Fact]
    public async Task WrongApiKey_MarksNothing_AndLogsTheFailure()
    {
        using var console = new FakeConsole(Key);
        // The database stores a key the console rejects, so every request, uploads included, gets
        // 401.
        Prepare(console, apiKey: "wrong-key");
        var log = new ListLogger();

        await RunCycle(log);

        Assert.Contains(console.Requests, r => r.Path == "/api/DataReceive/windowslogs");
        Assert.All(console.Requests, r => Assert.Equal(401, r.Status));
        using var db = Db();
        // No SyncStatus rows and no ActionLog row marked: the refused rows all stay unsynced.
        Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM SyncStatus"));
        Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM ActionLog WHERE SyncStatus <> 0"));
        // ListLogger puts the level first, so StartsWith("Error") finds an error-level line that
        // names the table and the refusal.
        Assert.Contains(log.Lines, l => l.StartsWith("Error") && l.Contains("WindowsLog") && l.Contains("Unauthorized"));
    }

    [Fact]
    public async Task SyncDisabledOrUnlicensed_SendsNothing()
    {
        using var console = new FakeConsole(Key);
        // The first cycle runs with sync switched off. Prepare then makes a fresh, enabled
        // database, and the second cycle runs under a perpetual license. Requests accumulate over
        // both cycles, so Assert.Empty covers both.
        Prepare(console, enabled: false);
        await RunCycle();
        Prepare(console);
        await RunCycle(license: new LicenseInfo { IsValid = true, IsPerpetual = true });

        Assert.Empty(console.Requests);
    }

    [Fact]
    public async Task ConsoleWithoutAnEndpoint_KeepsThoseRows_AndTheOtherTablesStillGo()
    {
        // The console answers 404 for event log uploads only, and RowsReceived counts only
        // requests that got 200.
        using var console = new FakeConsole(Key) { Missing = "eventlogs" };
        Prepare(console);

        await RunCycle();
        console.Missing = null;
        console.Clear();
        // The endpoint is back for the second cycle: the one EventLog row was kept unsynced and
        // goes now, while disklogs, already sent in the first cycle, gets nothing.
        await RunCycle();

        Assert.Equal(1, console.RowsReceived("eventlogs"));
        Assert.Equal(0, console.RowsReceived("disklogs"));
    }
}

/// <summary>Records requests like the central console would receive them: X-API-Key check, 404 for a missing endpoint, pulled settings.</summary>
sealed class FakeConsole : IDisposable
{
    readonly HttpListener _listener = new HttpListener();
    readonly string _key;
    readonly List<(string Method, string Path, string Body, int Status)> _requests = new();
    public string Url { get; }
    public string Settings { get; set; }
    public string Missing { get; set; }

    public FakeConsole(string key)
    {
        _key = key;
        // Port 0 lets the OS pick a free loopback port; the probe is stopped so that HttpListener
        // can bind that port on the same address.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // Requests are served on a background task until the listener is closed.
        _ = Task.Run(Serve);
    }

    /// <summary>
    /// Returns a copy taken under the lock, because Serve adds to the list from its own task.
    /// </summary>
    public List<(string Method, string Path, string Body, int Status)> Requests { get { lock (_requests) return _requests.ToList(); } }
    public void Clear() { lock (_requests) _requests.Clear(); }

    /// <summary>
    /// Sums the lengths of the data arrays of accepted uploads only; for example, two 200 posts
    /// carrying 2 and 1 rows give 3.
    /// </summary>
    public int RowsReceived(string endpoint) => Requests
        .Where(r => r.Status == 200 && r.Path == "/api/DataReceive/" + endpoint)
        .Sum(r => { using var d = JsonDocument.Parse(r.Body); return d.RootElement.GetProperty("data").GetArrayLength(); });

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose has closed the listener, and that ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = ctx.Request.Url.AbsolutePath;
            int status = 200;
            string reply = "{\"success\":true}";
            // The key is checked first, so a wrong key hides a missing endpoint. With Missing
            // null, the compared path is /api/DataReceive/ alone, which no upload uses.
            if (ctx.Request.Headers["X-API-Key"] != _key) status = 401;
            else if (path == "/api/DataReceive/" + Missing) status = 404;
            else if (ctx.Request.HttpMethod == "GET" && path.StartsWith("/api/HostSettings/"))
            {
                // Null Settings means there is nothing to pull; otherwise the payload is wrapped
                // as the data of a success reply.
                if (Settings == null) status = 404;
                else reply = "{\"success\":true,\"data\":" + Settings + "}";
            }
            // The request is recorded before the response is closed, so once the worker has its
            // answer, the entry is already in the list.
            lock (_requests) _requests.Add((ctx.Request.HttpMethod, path, body, status));
            ctx.Response.StatusCode = status;
            // Every reply, 401 and 404 included, carries a success JSON body; only the status code
            // tells them apart.
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

sealed class ListLogger : ILoggerProvider, ILogger
{
    readonly List<string> _lines = new();
    public List<string> Lines { get { lock (_lines) return _lines.ToList(); } }
    /// <summary>
    /// One object serves as both provider and logger for every category, so all lines end up in one
    /// list.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    /// <summary>
    /// Each line is the level name, a space and the formatted message, for example "Error ...".
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    { lock (_lines) _lines.Add(logLevel + " " + formatter(state, exception)); }
    public void Dispose() { }
}
