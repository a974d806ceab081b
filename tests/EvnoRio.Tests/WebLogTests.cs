/*
 * Drives the web-log pipeline: W3CFieldMap reads the #Fields header to place columns, W3CLogParser
 * fills a W3CEntry from each line, WebSignalDetector turns entries into findings, and WebLogRunner
 * runs them over a log folder, storing runs, findings and integrity alerts through
 * WebLogRepository. The first round sets a baseline at the end of the file, and later rounds read
 * only what was appended, so a file that shrinks is reported as tampering.
 */
using System.IO;
using EvnoRio.Repositories;
using EvnoRio.WebLog;

public class WebLogTests
{
    /// <summary>
    /// The field order must match the columns that Line writes, because the parser maps values by
    /// this header.
    /// </summary>
    private const string Header = "#Software: Microsoft Internet Information Services 10.0\r\n#Version: 1.0\r\n" +
        "#Fields: date time s-ip cs-method cs-uri-stem cs-uri-query s-port cs-username c-ip cs(User-Agent) cs(Referer) sc-status sc-substatus sc-win32-status time-taken\r\n";

    /// <summary>
    /// The time is written as UTC; spaces in the user agent become '+' as in W3C logs, and '-'
    /// marks an empty field.
    /// </summary>
    private static string Line(DateTime utc, string stem, string query, string ip, int status) =>
        $"{utc:yyyy-MM-dd HH:mm:ss} 10.0.0.5 GET {stem} {query} 443 - {ip} Mozilla/5.0+(Windows+NT+10.0) - {status} 0 0 15\r\n";

    /// <summary>
    /// Builds an entry directly for the detector, without the parser.
    /// </summary>
    private static W3CEntry E(DateTime t, string ip, string stem, int status, string ua = "Mozilla/5.0") =>
        new() { TimeUtc = t, ClientIp = ip, UriStem = stem, Method = "GET", Status = status, UserAgent = ua };

    [Fact]
    public void RunOnce_OnCraftedIisLog_RecordsFindingRunsAndTamperAlert()
    {
        TestDb.Create();
        var repo = new WebLogRepository();
        repo.EnsureTables();
        var dir = TestDb.TempDir();
        var log = Path.Combine(dir, "u_ex250101.log");
        var now = DateTime.UtcNow;
        File.WriteAllText(log, Header + Line(now, "/", "-", "198.51.100.7", 200));
        var setting = new WebLogSetting { Enabled = true, SiteKey = WebLogSetting.ManualKey, ManualDirectory = dir };
        var runner = new WebLogRunner(repo);

        Assert.Equal("OK", runner.RunOnce(setting, BuiltinWebRules.All).Status); // first round: baseline from the file end
        // The appended line has a SQL injection query and status 500, so the second round yields
        // one signature finding for that client. runs[0] is that round, which shows the newest run
        // comes first, with 1 request and 1 server error.
        File.AppendAllText(log, Line(now, "/product.aspx", "id=1'+union+select+name,password+from+users--", "203.0.113.9", 500));
        runner.RunOnce(setting, BuiltinWebRules.All);

        var f = Assert.Single(repo.GetOpenFindings());
        Assert.Equal(("203.0.113.9", "WEB-SIG", "MELNERIO-0000-0101"), (f.ClientIp, f.Signal, f.RuleId));
        var runs = repo.GetRuns(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(2));
        Assert.Equal(2, runs.Count);
        Assert.Equal((1, 1L, 1L), (runs[0].Findings, runs[0].Requests, runs[0].ServerErrors));

        // With only the header left, the file is shorter than the stored position; the round
        // returns Alert and stores a Truncated alert.
        File.WriteAllText(log, Header); // written lines cut away
        Assert.Equal("Alert", runner.RunOnce(setting, BuiltinWebRules.All).Status);
        Assert.Equal("Truncated", Assert.Single(repo.GetIntegrityAlerts(unconfirmedOnly: true)).Kind);
    }

    [Fact]
    public void W3CParser_MapsFieldsByHeader_AndRejectsShortOrBadLines()
    {
        // This header puts time before date and has no cs-uri-query, unlike the log above.
        var map = W3CFieldMap.Parse("#Fields: time date c-ip cs-uri-stem sc-status cs(User-Agent) time-taken");
        var e = new W3CEntry();
        Assert.True(W3CLogParser.TryParse("10:20:30 2025-03-04 203.0.113.9 /login.aspx 404 curl/8.0+(x) -", map, e));
        // Date and time are joined as UTC; '+' in the user agent becomes a space, '-' for
        // time-taken becomes -1, and the absent query field gives "".
        Assert.Equal(new DateTime(2025, 3, 4, 10, 20, 30, DateTimeKind.Utc), e.TimeUtc);
        Assert.Equal(("203.0.113.9", "/login.aspx", 404, "curl/8.0 (x)", -1, ""), (e.ClientIp, e.UriStem, e.Status, e.UserAgent, e.TimeTakenMs, e.UriQuery));
        // Fewer values than fields fails, and so does a time with fractional seconds.
        Assert.False(W3CLogParser.TryParse("10:20:30 2025-03-04 203.0.113.9 /x", map, e));
        Assert.False(W3CLogParser.TryParse("10:20:30.5 2025-03-04 203.0.113.9 /x 200 - 1", map, e));
        Assert.Contains(map.Missing(), m => m.StartsWith("cs-uri-query"));
    }

    [Fact]
    public void Detector_FlagsScanAndTool_SkipsWhitelistAndOnePath404s()
    {
        var det = new WebSignalDetector(BuiltinWebRules.All, new WebSignalOptions { Whitelist = new[] { "192.0.2.0/24" } });
        var t = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        for (int i = 0; i < 30; i++)
        {
            det.Observe(E(t.AddSeconds(i), "203.0.113.1", "/p" + i, 404));  // 30 404s on 30 paths: scan
            det.Observe(E(t.AddSeconds(i), "203.0.113.2", "/same", 404));   // 30 404s on one path: not a scan
            det.Observe(E(t.AddSeconds(i), "192.0.2.5", "/q" + i, 404));    // whitelisted network
        }
        // One request whose user agent names sqlmap is enough for WEB-TOOL.
        det.Observe(E(t, "203.0.113.3", "/", 200, ua: "sqlmap/1.7"));
        // Sorting by IP makes the comparison independent of the detector's order.
        Assert.Equal(new[] { ("203.0.113.1", "WEB-SCAN"), ("203.0.113.3", "WEB-TOOL") },
            det.Findings().Select(x => (x.ClientIp, x.Signal)).OrderBy(x => x.Item1));
    }
}
