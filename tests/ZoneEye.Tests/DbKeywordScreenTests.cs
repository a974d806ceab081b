/*
 * Checks the jobs behind the database keyword screens through the code they call.
 * DbKeywordCheckConfigRepository stores schedule, alert, target, rule and built-in rule settings
 * that DbKeywordCheckForm and BuiltinAttackRulesDialog display. RulePackStore.Inspect gates pack
 * import on licence and signature, and DbKeywordLogRepository stores the runs, logs and findings
 * that the result view reads. Licence limits come from LicenseFeatures applied to a LicenseInfo,
 * with ScanLicense.GetLicenseInfo("") used as the unlicensed case. Each test starts from a new
 * database through TestDb.Create.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using EvnoRio;
using EvnoRio.DataAccess;
using EvnoRio.DbKeyword;
using EvnoRio.Licensing;
using EvnoRio.Repositories;
using MELNERIO.Security.RulePack;
using ZoneEye;

/// <summary>The jobs of the database keyword check screens, through the repositories and helpers they call.</summary>
public class DbKeywordScreenTests
{
    /// <summary>
    /// A valid, non-perpetual licence, used as the subscription case that lifts limits and unlocks
    /// panels.
    /// </summary>
    private static readonly LicenseInfo Subscription = new() { IsValid = true, IsPerpetual = false };
    /// <summary>
    /// Flattens the control tree depth-first, each parent before its children, so OfType, Single
    /// and Last can search nested controls.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    /// <summary>
    /// The keyword check tables must exist before the repository is used.
    /// </summary>
    private static DbKeywordCheckConfigRepository NewConfig()
    {
        TestDb.Create();
        var repo = new DbKeywordCheckConfigRepository();
        repo.EnsureTablesExists();
        return repo;
    }

    [Fact]
    public void ScheduleAndGlobalSettings_AreSaved_AndTheFormShowsThem_AnImpossibleValueIsRefused()
    {
        var repo = NewConfig();
        repo.UpsertSetting(new DbKeywordCheckSetting { CheckPeriodMinutes = 360, ScanWindowStart = "01:30", ScanWindowEnd = "04:00", MaxRowsPerTable = 1000000, BigTableMode = "Skip", TableDelaySeconds = 5 });
        repo.SetCheckerEnabled(true);
        // The reminder value 120 is expected to be refused, leaving ReminderDays at 90.
        repo.UpdateAlertSetting(120, false);
        var s = repo.GetSetting();
        Assert.Equal((360, "01:30", "Skip", 90, false), (s.CheckPeriodMinutes, s.ScanWindowStart, s.BigTableMode, s.ReminderDays, s.NotifyResolved));
        Assert.True(repo.IsCheckerEnabled());

        // The form loads saved settings when constructed: 360 minutes selects the six-hour choice
        // in the first combo box, BigTableMode Skip selects the skip-and-log choice in the second,
        // and the last NumericUpDown holds the reminder days.
        using var form = new DbKeywordCheckForm();
        var combos = All(form).OfType<ComboBox>().ToList();
        Assert.Equal("每 6 小時", combos[0].SelectedItem);
        Assert.Equal("跳過並記錄", combos[1].SelectedItem);
        var reminder = All(form).OfType<NumericUpDown>().Last();
        Assert.Equal(90, reminder.Value);
        // With no pack imported, the rule update label shows the not-imported status.
        Assert.Contains(All(form).OfType<Label>(), l => l.Text.StartsWith("規則更新：未匯入"));
    }

    [Fact]
    public void Target_IsAddedEditedDeleted_AndASecondNeedsASubscription()
    {
        var repo = NewConfig();
        var unlicensed = ScanLicense.GetLicenseInfo("");
        // Without a licence one target is allowed; with a subscription the limit is null, meaning
        // none.
        Assert.Equal(1, LicenseFeatures.DbKeywordTargetLimit(unlicensed));
        Assert.Null(LicenseFeatures.DbKeywordTargetLimit(Subscription));

        repo.UpsertTarget(new DbKeywordCheckTarget { DbType = "MSSQL", TargetServer = "127.0.0.1,1", TargetDatabase = "Shop", TargetUser = "reader", TargetPassword = "pw-1", IsEnabled = true });
        var t = Assert.Single(repo.GetTargets());
        Assert.Equal("pw-1", t.TargetPassword);
        t.TargetDatabase = "Shop2";
        t.TargetPassword = "";
        // Upserting with the stored TargetId updates that row, and an empty password replaces the
        // old one.
        repo.UpsertTarget(t);
        Assert.Equal(("Shop2", ""), (repo.GetTargets().Single().TargetDatabase, repo.GetTargets().Single().TargetPassword));

        repo.DeleteTarget(t.TargetId);
        Assert.Empty(repo.GetTargets());
    }

    [Fact]
    public void Rule_IsAddedEditedDeleted_DefaultsComeBack_AndDefaultPatternsMatchTypedText()
    {
        var repo = NewConfig();
        // Removes any rules already present so the counts below start from zero.
        foreach (var r in repo.GetRules()) repo.DeleteRule(r.RuleId);
        repo.UpsertRule(new DbKeywordCheckRule { RuleName = "後門", RuleType = "Keyword", Category = "Tamper", Pattern = "c99shell", IsEnabled = true });
        var rule = Assert.Single(repo.GetRules());
        rule.RuleType = "Regex";
        rule.Pattern = @"c\d+shell";
        repo.UpsertRule(rule);
        // A rule added here reads back with Source "Local".
        Assert.Equal(("Regex", "Local"), (repo.GetRules().Single().RuleType, repo.GetRules().Single().Source));
        repo.DeleteRule(rule.RuleId);
        Assert.Empty(repo.GetRules());

        // There are four default rules; the ID number pattern must match a letter plus nine digits
        // after the label, and the card pattern must not match an eight-digit group.
        foreach (var d in DbKeywordCheckConfigRepository.GetDefaultRules()) repo.UpsertRule(d);
        var rules = repo.GetRules();
        Assert.Equal(4, rules.Count);
        Assert.Matches(rules.Single(r => r.RuleName == "身分證字號").Pattern, "身分證 A123456789");
        Assert.DoesNotMatch(rules.Single(r => r.RuleName == "信用卡號").Pattern, "1234-5678");
    }

    [Fact]
    public void BuiltinRulesDialog_ShowsAndSwitchesARuleOffAndOn()
    {
        var repo = NewConfig();
        var rule = BuiltinAttackRules.All.First(r => r.DefaultEnabled);
        // Switching a default-on rule off stores an override of false for its id.
        repo.SaveAttackSettings(true, new Dictionary<string, bool> { [rule.Id] = false });
        Assert.False(repo.GetAttackRuleOverrides()[rule.Id]);

        using var dlg = new BuiltinAttackRulesDialog(repo);
        // The dialog lists every built-in rule with a check box that follows the overrides.
        dlg.Show();
        var items = All(dlg).OfType<ListView>().Single().Items.Cast<ListViewItem>().ToList();
        Assert.Equal(BuiltinAttackRules.All.Count, items.Count);
        var item = items.Single(i => i.Text == rule.Id);
        Assert.False(item.Checked);
        // Checking the rule again and saving removes its override and keeps built-in rules
        // enabled.
        item.Checked = true;
        All(dlg).OfType<Button>().Single(b => b.Text == "儲存").PerformClick();
        Assert.Empty(repo.GetAttackRuleOverrides());
        Assert.True(repo.GetSetting().BuiltinAttackEnabled);
    }

    [Fact]
    public void RulePackImport_StopsAtLicenceOrSignature_AndInstallsNothing()
    {
        TestDb.Create();
        var packs = new MelnerioRulePackRepository();
        // The ring key is random, and the production keys do not include the signing key id 7, so
        // this pack cannot be verified.
        var ring = new RulePackKeyRing(1, new Dictionary<byte, byte[]> { [1] = RandomNumberGenerator.GetBytes(32) });
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var header = new RulePackHeader { Version = "2026.11.01.1", Issuer = "TEST", IssuedAt = DateTimeOffset.Now };
        var rules = new RulePackContent { Rules = [new RulePackRule { Id = "MELNERIO-2026-0001", Action = "add", Domain = "db-content", Name = "測試", Severity = "高", Prefilter = ["union"], Patterns = [@"union\s+select"] }] };
        string file = Path.Combine(TestDb.TempDir(), "test.ydsr");
        File.WriteAllBytes(file, new RulePackWriter(ring).Write(header, rules, key, 7));

        // Without a licence the subscription message is reported first; with a subscription
        // verification fails. Neither path records a current pack or writes CurrentPath.
        Assert.Contains("訂閱方案功能", Assert.Throws<RulePackImportException>(() => RulePackStore.Inspect(file, ScanLicense.GetLicenseInfo(""), packs)).Message);
        Assert.Contains("無法驗證", Assert.Throws<RulePackImportException>(() => RulePackStore.Inspect(file, Subscription, packs)).Message);
        Assert.Null(packs.GetCurrent());
        Assert.False(File.Exists(RulePackStore.CurrentPath));

        // With no current pack, RefreshStatus keeps the not-imported text.
        var panel = new RulePackUpdatePanel();
        panel.RefreshStatus();
        Assert.StartsWith("規則更新：未匯入", All(panel).OfType<Label>().Single().Text);
    }

    [Fact]
    public void ResultPanel_ShowsItsNoticeWithoutSubscription_AndRowsReadBackAsItReadsThem()
    {
        TestDb.Create();
        // Without a subscription the result view is off and the panel shows only its notice label.
        Assert.False(LicenseFeatures.DbKeywordResultViewEnabled(ScanLicense.GetLicenseInfo("")));
        using (var panel = new DbKeywordResultPanel())
            Assert.Contains("訂閱方案功能", All(panel).OfType<Label>().Single().Text);

        var log = new DbKeywordLogRepository(DatabaseFactory.CreateDatabaseProvider(Utility.DatabaseType, Utility.ConnectionString), Utility.DatabaseType);
        log.EnsureTablesExists();
        DateTime start = DateTime.Today.AddHours(2), end = start.AddMinutes(3);
        log.InsertRun(new DbKeywordCheckRun { StartTime = start, EndTime = end, TargetCount = 1, TableCount = 12, ColumnCount = 40, HitRuleCount = 1, Status = "OK" });
        // This run lies nine days back, outside the six-day window queried below, so only the
        // first run is returned.
        log.InsertRun(new DbKeywordCheckRun { StartTime = start.AddDays(-9), EndTime = start.AddDays(-9), Status = "Error" });
        log.InsertLog(new DbKeywordLogEntry { TargetServer = "db1", TargetDatabase = "Shop", TableName = "dbo.News", ColumnName = "Body", RuleName = "植入eval呼叫", RuleType = "Keyword", Category = "Tamper", HitCount = 2, Sample = "eval(x)", CreateDate = start.AddMinutes(1) });
        // k2 is Resolved, so GetOpenFindings returns only k1, whose Tamper category CategoryText
        // turns into its display text.
        log.SaveFindings([new DbKeywordFinding { FindingKey = "k1", TargetServer = "db1", TargetDatabase = "Shop", TableName = "dbo.News", ColumnName = "Body", RuleName = "植入eval呼叫", Category = "Tamper", Status = "Open", FirstSeen = start, LastSeen = end, LastHitCount = 2 },
            new DbKeywordFinding { FindingKey = "k2", Status = "Resolved", FirstSeen = start, LastSeen = start }]);

        Assert.Equal("竄改", DbKeywordFindingTracker.CategoryText(Assert.Single(log.GetOpenFindings()).Category));
        var run = Assert.Single(log.GetRuns(DateTime.Today.AddDays(-6), DateTime.Today.AddDays(1)));
        Assert.Equal((12, "OK"), (run.TableCount, run.Status));
        // The hit logged one minute after the start falls inside the run's time range.
        var hit = Assert.Single(log.GetLogs(run.StartTime, run.EndTime.AddSeconds(1)));
        Assert.Equal(("dbo.News", 2, "eval(x)"), (hit.TableName, hit.HitCount, hit.Sample));
    }
}
