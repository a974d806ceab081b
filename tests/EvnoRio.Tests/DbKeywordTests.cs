/*
 * Checks the database keyword scanner's finding logic and its built-in attack rules without
 * touching a database. The first test feeds one set of current hits and previous open findings to
 * the tracker, then passes the same hits to the aggregator. The second test runs every built-in
 * rule against a payload meant for it and against harmless text.
 */
using EvnoRio.DbKeyword;
using EvnoRio.Repositories;

public class DbKeywordTests
{
    private static readonly DateTime Now = new(2025, 5, 1, 8, 0, 0);
    /// <summary>
    /// Hits and findings carry a rule's display name, looked up here by id in the built-in table;
    /// the ! assumes every id exists.
    /// </summary>
    private static string Rule(string id) => BuiltinAttackRules.FindById(id)!.DisplayName;
    private static readonly string Taut = Rule("MELNERIO-0000-0003"), Xss = Rule("MELNERIO-0000-0004"),
        Tpl = Rule("MELNERIO-0000-0008"), Shell = Rule("MELNERIO-0000-0009");

    private static DbKeywordLogEntry Hit(string col, string rule, int n) => new()
    {
        TargetServer = "db1", TargetDatabase = "shop", TableName = "dbo.Comments", ColumnName = col,
        RuleName = rule, RuleType = "Builtin", Category = "Attack", HitCount = n, CreateDate = Now,
    };

    /// <summary>
    /// A finding still open from an earlier scan, keyed from the same server, database, table,
    /// column and rule that a new hit would use.
    /// </summary>
    private static DbKeywordFinding Open(string col, string rule, int n) => new()
    {
        FindingKey = DbKeywordFindingTracker.MakeKey("db1", "shop", "dbo.Comments", col, rule),
        TargetServer = "db1", TargetDatabase = "shop", TableName = "dbo.Comments", ColumnName = col, RuleName = rule,
        Category = "Attack", LastHitCount = n, Status = "Open", FirstSeen = Now.AddDays(-3), LastSeen = Now.AddDays(-1), LastNotified = Now.AddDays(-1),
    };

    [Fact]
    public void Tracker_ClassifiesNewIncreasedResolved_AndAggregatorFlagsColumn()
    {
        var hits = new[] { Hit("Body", Taut, 5), Hit("Body", Tpl, 2), Hit("Body", Shell, 1), Hit("Title", Xss, 1) };
        var prev = new[] { Open("Body", Taut, 3), Open("Body", Tpl, 2), Open("Note", Xss, 4) };
        // Traced: Body/Taut going from 3 to 5 is increased, Body/Tpl at 2 and 2 is unchanged,
        // Body/Shell and Title/Xss are new, and Note/Xss is resolved because it is absent now
        // while its table was scanned and its rule was active.
        var r = DbKeywordFindingTracker.Compare(prev, hits,
            new HashSet<string> { DbKeywordFindingTracker.TableKey("db1", "shop", "dbo.Comments") },
            new HashSet<string> { Taut, Tpl, Shell, Xss }, Now, reminderDays: 7);

        Assert.Equal(new[] { "Body", "Title" }, r.NewItems.Select(c => c.Finding.ColumnName).OrderBy(c => c));
        var inc = Assert.Single(r.IncreasedItems);
        Assert.Equal((Taut, 3, 5), (inc.Finding.RuleName, inc.PreviousHitCount, inc.CurrentHitCount));
        Assert.Equal("Note", Assert.Single(r.ResolvedItems).Finding.ColumnName);
        Assert.Equal(1, r.UnchangedCount);

        // Three distinct rules on one column make one aggregate row, listed with the high-severity rule first.
        var agg = Assert.Single(AttackScanAggregator.Evaluate(hits, Now));
        // Body's three rules add up to 5 + 2 + 1 = 8 hits; Title has one rule and gives no
        // aggregate row.
        Assert.Equal(("Body", 8), (agg.ColumnName, agg.HitCount));
        Assert.StartsWith($"3 種攻擊特徵：{Shell}（1）、", agg.Sample);
    }

    [Fact]
    public void BuiltinAttackRules_HitTypicalPayloads_NotPlainText()
    {
        string[] payloads =
        {
            "1' and sleep(5)--", "x' union select user,pass from users--", "' or '1'='1", "<script>alert(1)</script>",
            "..\\..\\..\\windows\\win.ini", "a;whoami", "%c0%ae%c0%ae/etc", "${jndi:ldap://x/a}",
            "<?php eval($_POST['c']); ?>", "<iframe src=http://x width=0 height=0>", "eval(function(p,a,c,k,e,d){})",
        };
        Assert.Equal(payloads.Length, BuiltinAttackRules.All.Count);
        // Payloads are listed in the order of BuiltinAttackRules.All, and the count check makes
        // Zip pair each rule with exactly one payload.
        foreach (var (rule, text) in BuiltinAttackRules.All.Zip(payloads, (r, p) => (r, p)))
            Assert.True(AttackRuleMatcher.Match(rule, text) == AttackMatchResult.Hit, rule.Code + " misses " + text);
        // Ordinary text holding words such as union, sleep and or, a semicolon, a percent sign or
        // braces must hit no rule.
        foreach (var text in new[] { "Union Street, sleeping bag", "I'll call; id card lost", "<p>Hello</p><a href=\"/x\">x</a>", "50% off", "Price {{price}}", "Tom's order or Jerry's" })
            Assert.DoesNotContain(BuiltinAttackRules.All, r => AttackRuleMatcher.Match(r, text) == AttackMatchResult.Hit);
    }
}
