/*
 * Tests the web log check screens against a fresh database whose web log tables NewRepo creates.
 * It checks that saving settings and scan windows refuses bad input and lists each problem. It
 * also checks that confirming an integrity alert lowers the unconfirmed count once only, and that
 * the result panel lists the findings and runs of real check rounds. All walks the whole control
 * tree, and Rows uses it to find a list view by one of its column headers, so the forms are read
 * without knowing their layout.
 */
using System.IO;
using System.Windows.Forms;
using EvnoRio.Repositories;
using EvnoRio.WebLog;
using ZoneEye;

public class WebLogScreenTests
{
    /// <summary>
    /// Depth first: each child is yielded, then all of its descendants.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    /// <summary>
    /// Single throws unless exactly one list view has a column with this header text.
    /// </summary>
    private static List<ListViewItem> Rows(Control root, string column) =>
        All(root).OfType<ListView>().Single(l => l.Columns.Cast<ColumnHeader>().Any(c => c.Text == column)).Items.Cast<ListViewItem>().ToList();

    private static WebLogRepository NewRepo()
    {
        TestDb.Create();
        var repo = new WebLogRepository();
        repo.EnsureTables();
        return repo;
    }

    [Fact]
    public void Settings_InvalidWhitelistOrWindowRefused_ManualFolderListed()
    {
        var repo = NewRepo();
        var dir = TestDb.TempDir();
        var s = repo.GetSetting();
        s.Enabled = true;
        s.SiteKey = WebLogSetting.ManualKey;
        s.ManualDirectory = dir;
        s.Whitelist = "203.0.113.10\nnot-an-ip";
        // A whitelist line that is not an IP makes SaveSetting return problems, one naming that
        // line, and the stored setting stays disabled.
        Assert.Contains(WebLogCheckForm.SaveSetting(repo, s), p => p.Contains("not-an-ip"));
        Assert.False(repo.GetSetting().Enabled);
        // A plain IP and a CIDR range are both accepted.
        s.Whitelist = "203.0.113.10\n198.51.100.0/24";
        Assert.Empty(WebLogCheckForm.SaveSetting(repo, s));
        Assert.Equal((true, dir), (repo.GetSetting().Enabled, repo.GetSetting().ManualDirectory));

        var bad = new WebLogScanWindow { StartTime = DateTime.Today, EndTime = DateTime.Today.AddHours(-1), Ips = "1.2.3" };
        // An end time before the start time and the incomplete IP "1.2.3" give two problems, and
        // nothing is stored.
        Assert.Equal(2, WebLogCheckForm.AddScanWindow(repo, bad).Count);
        Assert.Empty(repo.GetScanWindows());
        // A window with no IPs is accepted.
        Assert.Empty(WebLogCheckForm.AddScanWindow(repo, new WebLogScanWindow { StartTime = DateTime.Today, EndTime = DateTime.Today.AddHours(8) }));
        Assert.Single(repo.GetScanWindows());

        using var form = new WebLogCheckForm();
        // With no IIS detected, the form shows a label saying so and lists the manual folder
        // instead.
        Assert.Contains(All(form).OfType<Label>(), l => l.Text.Contains("未偵測到 IIS"));
        var site = Assert.Single(Rows(form, "紀錄資料夾"));
        Assert.True(site.Selected);
        Assert.Equal(dir, site.SubItems[1].Text);
        // Column 2 reports that the folder holds no .log files, followed by its path.
        Assert.Equal("紀錄資料夾內沒有 .log 檔：" + dir, site.SubItems[2].Text);
    }

    [Fact]
    public void ConfirmingAlert_LeavesUnconfirmedCount()
    {
        var repo = NewRepo();
        var rec = new WebLogRoundRecord { SiteKey = "manual", Run = new WebLogCheckRun { StartTime = DateTime.Now, EndTime = DateTime.Now } };
        rec.IntegrityAlerts.Add(new WebLogIntegrityAlert { SiteKey = "manual", FileName = "u_ex250101.log", Kind = "Truncated", Detail = "x", DetectedAt = DateTime.Now });
        repo.SaveRound(rec);
        Assert.Equal(1, WebLogResultPanel.CountUnconfirmed());

        var alert = repo.GetIntegrityAlerts(unconfirmedOnly: true).Single();
        Assert.True(WebLogAdmin.ConfirmIntegrityAlert(repo, alert, operatorLabel: "測試"));
        Assert.Equal(0, WebLogResultPanel.CountUnconfirmed());
        // Confirming the same alert twice returns false the second time.
        Assert.False(WebLogAdmin.ConfirmIntegrityAlert(repo, alert, operatorLabel: "測試"));
        // ConfirmedBy ends with the operator label in full-width parentheses.
        Assert.EndsWith("（測試）", repo.GetIntegrityAlerts(false).Single().ConfirmedBy);
    }

    [Fact]
    public void ResultPanel_ShowsFindingsAndRunsOfARound()
    {
        var repo = NewRepo();
        var dir = TestDb.TempDir();
        var log = Path.Combine(dir, "u_ex250101.log");
        // Each line's fields follow the #Fields header order: date, time, method, stem, query,
        // client IP, user agent, status.
        string Line(string query) => $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} GET /item.aspx {query} 203.0.113.9 Mozilla/5.0 200\r\n";
        File.WriteAllText(log, "#Fields: date time cs-method cs-uri-stem cs-uri-query c-ip cs(User-Agent) sc-status\r\n" + Line("-"));
        var setting = new WebLogSetting { Enabled = true, SiteKey = WebLogSetting.ManualKey, ManualDirectory = dir };
        var runner = new WebLogRunner(repo);
        // The first run reads a single clean line; the second reads the appended line whose query
        // carries a script tag.
        runner.RunOnce(setting, BuiltinWebRules.All);
        File.AppendAllText(log, Line("q=<script>alert(1)</script>"));
        runner.RunOnce(setting, BuiltinWebRules.All);

        using var host = new Form();
        var panel = new WebLogResultPanel();
        host.Controls.Add(panel);
        host.Show(); // first show loads the lists
        // Only the appended line yields a finding, and its column 2 names cross-site scripting.
        Assert.Contains("跨站腳本", Assert.Single(Rows(panel, "樣本")).SubItems[2].Text);
        var runs = Rows(panel, "停止原因");
        // Both runs are listed, each with the normal stop reason in column 3.
        Assert.Equal(2, runs.Count);
        Assert.All(runs, r => Assert.Equal("正常", r.SubItems[3].Text));
        host.Close();
    }
}
