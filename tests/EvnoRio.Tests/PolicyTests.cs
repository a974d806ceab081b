/*
 * Exercises two path rule helpers: ExclusionPolicy, built from typed rule entries plus a folder
 * list read from the config file, decides for each path whether it is excluded, and
 * SettingValidator refuses folder settings that are relative, the same or nested. Both tests use
 * Utility statics, so the class joins the collection that runs without parallelism.
 */
using System.IO;
using EvnoRio;

[Collection("Utility statics")]
public class PolicyTests
{
    [Fact]
    public void ExclusionPolicy_FolderFileGlobalAndBuiltinRules()
    {
        string ini = Path.Combine(TestDb.TempDir(), "config.ini");
        // The config must be in place before ExclusionPolicy.From runs, because the built-in
        // folder names come from its System section; "$RECYCLE.BIN;Temp" gives two names, and it
        // replaces any default list.
        File.WriteAllText(ini, "[System]\nBuiltinExcludeFolders=$RECYCLE.BIN;Temp\n");
        Utility.ConfigReader = new IniConfigReader(ini);
        string root = Path.Combine(Path.GetTempPath(), "site");
        // Type 0 is a folder, 1 a single file, 2 a name or wildcard that applies in any folder;
        // the blank file entry is dropped, which is why the counts come to 1, 1, 2.
        var policy = ExclusionPolicy.From(new List<ScanData.ExFilePath>
        {
            new() { Path = Path.Combine(root, "PG"), Type = 0 },
            new() { Path = Path.Combine(root, "Web.Config"), Type = 1 },
            new() { Path = "*.log", Type = 2 },
            new() { Path = "thumbs.db", Type = 2 },
            new() { Path = "  ", Type = 1 },
        });

        Assert.Equal((1, 1, 2), (policy.FolderRuleCount, policy.FileRuleCount, policy.GlobalRuleCount));
        Assert.True(policy.IsExcluded(Path.Combine(root, "PG", "deep", "x.aspx")));
        // Folder rules match whole path segments, so PGExtra is not inside PG.
        Assert.False(policy.IsExcluded(Path.Combine(root, "PGExtra", "x.aspx")));
        // Matching ignores case, so the rule Web.Config catches web.config.
        Assert.True(policy.IsExcluded(Path.Combine(root, "web.config")));
        // A global wildcard matches the file name in any folder and ignores case, while a plain
        // global name must match the whole name, so thumbs.db.bak is kept.
        Assert.True(policy.IsExcluded(Path.Combine(root, "a", "u_ex250101.LOG")));
        Assert.True(policy.IsExcluded(Path.Combine(root, "a", "Thumbs.db")));
        Assert.False(policy.IsExcluded(Path.Combine(root, "a", "thumbs.db.bak")));
        Assert.True(policy.IsExcluded(Path.Combine(root, "temp", "x.txt")));
        Assert.False(policy.IsExcluded(Path.Combine(root, "System Volume Information", "x"))); // replaced by the config list
        Assert.False(policy.IsExcluded(""));
    }

    [Fact]
    public void SettingValidator_RejectsNestedOrSameFolders()
    {
        string root = Path.Combine(Path.GetTempPath(), "sv");
        string P(string name) => Path.Combine(root, name);

        // Separate sibling folders pass, and the protected list may be null.
        Assert.True(SettingValidator.ValidatePaths(P("bk"), P("iso"), new[] { P("site"), P("PG") }).IsValid);
        Assert.False(SettingValidator.ValidatePaths(P("bk"), P("bk"), null).IsValid);
        // A backup folder inside a protected folder gives exactly one error, and its text names
        // the backup folder setting.
        var r = SettingValidator.ValidatePaths(Path.Combine(P("site"), "bk"), P("iso"), new[] { P("site") });
        Assert.Contains("備份資料夾", Assert.Single(r.Errors));
        // A relative path is an error, but an empty backup path only gives a warning.
        Assert.False(SettingValidator.ValidatePaths("relative", P("iso"), null).IsValid);
        Assert.Single(SettingValidator.ValidatePaths("", P("iso"), null).Warnings);

        // A new protected folder is refused if it lies inside a listed folder or equals one when
        // case is ignored, so pg is refused against PG.
        Assert.True(SettingValidator.ValidateProtectPath(P("PGExtra"), P("bk"), P("iso"), new[] { P("PG") }).IsValid);
        Assert.False(SettingValidator.ValidateProtectPath(Path.Combine(P("PG"), "x"), P("bk"), P("iso"), new[] { P("PG") }).IsValid);
        Assert.False(SettingValidator.ValidateProtectPath(P("pg"), P("bk"), P("iso"), new[] { P("PG") }).IsValid);
        Assert.True(Utility.IsSubdirectory(P("PG"), Path.Combine(P("pg"), "x")));
        Assert.False(Utility.IsSubdirectory(P("PG"), P("PGExtra")));
    }
}
