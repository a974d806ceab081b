/*
 * Covers the stored zip password, copying a tree through an exclusion policy, and zipping,
 * restoring and checking backups. Each test first points Utility.ConfigReader at a new INI file in
 * a fresh temp folder, so values written by one test are not seen by the next. The collection
 * definition keeps every class that joins "Utility statics" from running in parallel, because they
 * all share these statics.
 */
using System.IO;
using System.Text;
using EvnoRio;
using EvnoRio.Enum;
using ICSharpCode.SharpZipLib.Zip;

/// <summary>These tests set Utility's static settings (config file, database), so they run alone.</summary>
[CollectionDefinition("Utility statics", DisableParallelization = true)]
public class UtilityStatics { }

[Collection("Utility statics")]
public class UtilityTests
{
    /// <summary>
    /// Returns the INI path so a test can read the raw file and check what was written.
    /// </summary>
    private static string UseTempConfig()
    {
        string ini = Path.Combine(TestDb.TempDir(), "config.ini");
        Utility.ConfigReader = new IniConfigReader(ini);
        return ini;
    }

    [Fact]
    public void ZipPassword_SetRevealStates()
    {
        string ini = UseTempConfig();
        // With nothing stored the state is NotSet and Reveal returns null; the value "short" is
        // refused with ArgumentException.
        Assert.Equal(ZipPasswordState.NotSet, ZipPassword.GetState());
        Assert.Null(ZipPassword.Reveal());
        Assert.Throws<ArgumentException>(() => ZipPassword.SetPassword("short", "GUI"));

        ZipPassword.SetPassword("First#Pass1", "GUI");
        Assert.Equal(ZipPasswordState.Configured, ZipPassword.GetState());
        Assert.Equal("First#Pass1", ZipPassword.Reveal());
        Assert.False(ZipPassword.IsReencryptPending());
        // The INI file must not hold the password as plain text.
        Assert.DoesNotContain("First#Pass1", File.ReadAllText(ini));

        // Replacing a configured password marks re-encryption as pending, which the first set did
        // not.
        ZipPassword.SetPassword("Second#Pass2", "GUI");
        Assert.Equal("Second#Pass2", ZipPassword.Reveal());
        Assert.True(ZipPassword.IsReencryptPending());

        // A DPAPI: value that cannot be decrypted is Unreadable and reveals nothing; a value
        // without that prefix counts as Legacy.
        Utility.ConfigReader.SetValue("Backup", "ZipPassword", "DPAPI:AAAA");
        Assert.Equal(ZipPasswordState.Unreadable, ZipPassword.GetState());
        Assert.Null(ZipPassword.Reveal());
        Utility.ConfigReader.SetValue("Backup", "ZipPassword", "old-plain");
        Assert.Equal(ZipPasswordState.Legacy, ZipPassword.GetState());
    }

    /// <summary>
    /// One file for each rule kind: cache is caught by the folder rule, web.config by the file rule
    /// and b.tmp by *.tmp, so only index.html and sub/a.txt should be copied.
    /// </summary>
    private static string MakeTree()
    {
        string src = TestDb.TempDir();
        Directory.CreateDirectory(Path.Combine(src, "sub"));
        Directory.CreateDirectory(Path.Combine(src, "cache"));
        File.WriteAllText(Path.Combine(src, "index.html"), "home");
        File.WriteAllText(Path.Combine(src, "web.config"), "cfg");
        File.WriteAllText(Path.Combine(src, "sub", "a.txt"), "A");
        File.WriteAllText(Path.Combine(src, "sub", "b.tmp"), "tmp");
        File.WriteAllText(Path.Combine(src, "cache", "c.bin"), "C");
        return src;
    }

    private static List<ScanData.ExFilePath> Rules(string src) => new()
    {
        new() { Path = Path.Combine(src, "cache"), Type = 0 },
        new() { Path = Path.Combine(src, "web.config"), Type = 1 },
        new() { Path = "*.tmp", Type = 2 },
    };

    [Fact]
    public void CopyWithPolicy_SkipsExcludedAndBuildsStructure()
    {
        UseTempConfig();
        string src = MakeTree(), dst = Path.Combine(TestDb.TempDir(), "bk");
        var sb = new StringBuilder();
        var stats = Utility.CopyDirectoryAndGetStructure(src, dst, ExclusionPolicy.From(Rules(src)), ref sb);

        // Three exclusions are counted: cache once, web.config and b.tmp. The structure string
        // begins with a comma and lists paths relative to the source, with a folder before its
        // files.
        Assert.Equal((2, 3, 0), (stats.Copied, stats.SkippedExcluded, stats.Failed.Count));
        Assert.Equal(",index.html,sub," + Path.Combine("sub", "a.txt"), sb.ToString());
        Assert.True(File.Exists(Path.Combine(dst, "sub", "a.txt")));
        Assert.False(File.Exists(Path.Combine(dst, "web.config")) || Directory.Exists(Path.Combine(dst, "cache")));

        // A missing source throws nothing: it goes into Skipped, and its name appears in
        // FailedSummary.
        var missing = Utility.CopyDirectoryAndGetStructure(Path.Combine(src, "nope"), dst, ExclusionPolicy.From(Rules(src)), ref sb);
        Assert.Single(missing.Skipped);
        Assert.Contains("nope", missing.FailedSummary());
    }

    [Fact]
    public void ZipDirectory_EncryptsRecordsAndRestores_VerifyDetectsChange()
    {
        UseTempConfig();
        TestDb.Create();
        string dir = MakeTree(), zip = dir + ".zip", restore = TestDb.TempDir();

        // ZipDirectory writes dir + ".zip", removes the source folder, encrypts every entry and
        // records a hash that Verify later compares.
        Assert.True(new Utility().ZipDirectory(dir, null, ActionService.UtilService, ActionType.BackupZip));
        Assert.False(Directory.Exists(dir));
        using (var zf = new ZipFile(zip))
            Assert.All(zf.Cast<ZipEntry>(), e => Assert.True(e.IsCrypted));
        Assert.Equal(BackupVerifyResult.Match, BackupIntegrity.Verify(zip).Result);

        ZipPassword.SetPassword("Changed#Pass9", "GUI"); // the old backup still opens through the history
        // UnZipDirectory recreates the sub folder under the restore target.
        new Utility().UnZipDirectory(zip, restore, null, ActionService.GUI, ActionType.BackupUnzip);
        Assert.Equal("A", File.ReadAllText(Path.Combine(restore, "sub", "a.txt")));

        // One appended byte changes the hash, so Verify gives Mismatch; a file that was never
        // zipped gives NoRecord.
        File.AppendAllText(zip, "x");
        Assert.Equal(BackupVerifyResult.Mismatch, BackupIntegrity.Verify(zip).Result);
        Assert.Equal(BackupVerifyResult.NoRecord, BackupIntegrity.Verify(Path.Combine(restore, "index.html")).Result);
    }
}
