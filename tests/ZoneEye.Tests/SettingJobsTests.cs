/*
 * Runs each job of the settings screen against a freshly created test database: protected and
 * excluded folders, backup and isolation paths, IIS log folders, host thresholds, disk alerts,
 * mail, central sync and the password. Every test gets its provider from NewDb, so TestDb.Create
 * runs before any repository is built. Repositories are given the provider and the database type
 * string. Input rules are checked through SettingValidator, HostInfoInput and the password and
 * login helpers before the values they would pass are saved. Each save is read back through a
 * getter, and sometimes through a different repository on the same provider, to show the change
 * reached the database.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using Dapper;
using EvnoRio;
using EvnoRio.DataAccess;
using EvnoRio.Enum;
using EvnoRio.Repositories;
using ZoneEye.Module.Repositories;
using LoginRule = ZoneEye.Module.Utility;

/// <summary>The jobs of the settings screen (SettingForm), through the repositories and rules its handlers call.</summary>
public class SettingJobsTests
{
    /// <summary>
    /// The database type string each repository is constructed with.
    /// </summary>
    private static string Type => EvnoRio.Utility.DatabaseType;

    private static IDatabaseProvider NewDb()
    {
        TestDb.Create();
        return DatabaseFactory.CreateDatabaseProvider(EvnoRio.Utility.DatabaseType, EvnoRio.Utility.ConnectionString);
    }

    [Fact]
    public void ProtectedFolder_IsAdded_ANestedOneIsRefused_AndDeleteTakesItsExclusions()
    {
        var db = NewDb();
        var folders = new FolderRepository(db, Type);
        var excludes = new ExcludePathRepository(db, Type);
        string root = TestDb.TempDir(), web = Path.Combine(root, "web"), inner = Path.Combine(web, "inner");

        folders.InsertFolder("web", web);
        // The second identical insert must not add a row, as the Single below requires.
        folders.InsertFolder("web", web);
        Assert.Equal(web, Assert.Single(folders.GetAllFolders()).Path);
        // A path nested under an already protected folder is refused.
        Assert.False(SettingValidator.ValidateProtectPath(inner, null, null, new[] { web }).IsValid);
        // A backup folder placed inside the protected path is refused.
        Assert.False(SettingValidator.ValidateProtectPath(web, Path.Combine(web, "bk"), null, null).IsValid);

        excludes.InsertExcludePath("web", Path.Combine(web, "cache"));
        // Deleting the folder must also take the exclusion added under it, as the next two checks
        // show.
        folders.DeleteFolder("web", web);
        Assert.Empty(folders.GetAllFolders());
        Assert.Empty(excludes.GetExcludePaths((int)ExcludeItemType.Folder, "web", web));

        // A folder of the same name whose path starts with web's text keeps its rules when web is deleted.
        string web2 = Path.Combine(root, "web2", "web");
        folders.InsertFolder("web", web);
        folders.InsertFolder("web", web2);
        excludes.InsertExcludePath("web", Path.Combine(web2, "cache"));
        folders.DeleteFolder("web", web);
        // root/web is a text prefix of root/web2/web, so this surviving row shows the delete did
        // not match paths by string prefix.
        Assert.Single(excludes.GetExcludePaths((int)ExcludeItemType.Folder, "web", web2));
    }

    [Fact]
    public void ExcludedFolderFileAndGlobalName_AreListedByKind_AndRemoved()
    {
        var excludes = new ExcludePathRepository(NewDb(), Type);
        string web = Path.Combine(TestDb.TempDir(), "web"), cache = Path.Combine(web, "cache"), log = Path.Combine(web, "a.log");

        excludes.InsertExcludePath("web", cache);
        // One exclusion of each kind (folder, file, global name) under the same folder name, so
        // the listing below can be checked per kind.
        excludes.InsertBatchExcludeFiles(new List<string> { log }, "web");
        excludes.InsertGlobalExcludeFiles("Thumbs.db", "web");
        // The kind is passed as the int value of ExcludeItemType, and each kind lists only its own
        // entry.
        Assert.Equal(cache, Assert.Single(excludes.GetExcludePaths((int)ExcludeItemType.Folder, "web", web)).FilePath);
        Assert.Equal(log, Assert.Single(excludes.GetExcludePaths((int)ExcludeItemType.File, "web", web)).FilePath);
        Assert.Equal("Thumbs.db", Assert.Single(excludes.GetExcludePaths((int)ExcludeItemType.Global, "web", web)).FilePath);

        excludes.DeleteExcludePath("web", cache);
        excludes.DeleteExcludePath("web", log);
        excludes.DeleteGlobalExcludePath("web", "Thumbs.db");
        // After the three deletes, no kind has anything left.
        foreach (ExcludeItemType kind in new[] { ExcludeItemType.Folder, ExcludeItemType.File, ExcludeItemType.Global })
            Assert.Empty(excludes.GetExcludePaths((int)kind, "web", web));
    }

    [Fact]
    public void BackupAndIsolationFolders_AreSaved_AndABackupInsideAProtectedFolderIsRefused()
    {
        var settings = new SettingRepository(NewDb(), Type);
        string dir = TestDb.TempDir(), backup = Path.Combine(dir, "bk"), isolation = Path.Combine(dir, "iso");

        // A backup folder inside a protected folder is refused.
        Assert.False(SettingValidator.ValidatePaths(Path.Combine(dir, "web", "bk"), isolation, new[] { Path.Combine(dir, "web") }).IsValid);
        // The same folder for backup and isolation is refused.
        Assert.False(SettingValidator.ValidatePaths(backup, backup, null).IsValid);
        settings.UpdateBackupAndIsolationPaths(backup, isolation);
        var setting = settings.GetSetting();
        Assert.Equal((backup, isolation), (setting.BackupPath, setting.IsolationPath));
    }

    [Fact]
    public void IisLogFolder_IsAddedAndDeleted()
    {
        var settings = new SettingRepository(NewDb(), Type);
        // Parameters are named Folder, Path and CreateDate, the names IISLogsPathAdd receives them
        // under.
        foreach (var folder in new[] { "W3SVC1", "W3SVC2" })
        {
            var p = new DynamicParameters();
            p.Add("Folder", folder);
            p.Add("Path", "/srv/logs/" + folder);
            p.Add("CreateDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            settings.IISLogsPathAdd(p);
        }

        var delete = new DynamicParameters();
        // The delete is keyed by Path alone, so only W3SVC1 goes and W3SVC2 stays.
        delete.Add("Path", "/srv/logs/W3SVC1");
        settings.IISLogsPathDelete(delete);
        var row = Assert.Single(settings.GetAllLogFolderTable());
        Assert.Equal(("W3SVC2", "/srv/logs/W3SVC2"), (row.Folder, row.Path));
    }

    [Fact]
    public void HostThresholds_AreSaved_AndANonNumberIsRefused()
    {
        var db = NewDb();
        // A non-number is refused and an error text is handed back.
        Assert.False(HostInfoInput.TryParsePercent("abc", "CPU 使用率高於", out _, out string error));
        Assert.NotNull(error);
        // 101 lies above the 100 a percentage allows, so it is refused.
        Assert.False(HostInfoInput.TryParsePercent("101", "CPU 使用率高於", out _, out _));
        // Full-width digits are accepted: "８５" parses to 85, which is checked once read back.
        Assert.True(HostInfoInput.TryParsePercent("８５", "CPU 使用率高於", out int cpu, out _));
        // Ids separated by the ideographic comma 、 are accepted, and they come back as 1309 and
        // 1000.
        Assert.True(HostInfoInput.TryParseEventIds("1309、1000", out string ids, out _));

        var p = new DynamicParameters();
        p.Add("NetAdapter", "eth0");
        p.Add("EventsCode", ids);
        p.Add("CpuThreshold", cpu);
        p.Add("MemoryThreshold", 70);
        p.Add("NetworkHighThresholdKBps", 500);
        new SettingRepository(db, Type).HostInfoSave(p);

        // Saved through SettingRepository but read through BasicInfoRepository, showing both use
        // the same stored row.
        var info = new BasicInfoRepository(db, Type).GetBasicInfo();
        Assert.Equal(("eth0", 85, 70, 500), (info.NetAdapter, info.CpuThreshold, info.MemoryThreshold, info.NetworkHighThresholdKBps));
        Assert.Equal(new[] { 1309, 1000 }, info.EventIDs);
    }

    [Fact]
    public void DiskAlert_IsAddedAndDeleted()
    {
        var settings = new SettingRepository(NewDb(), Type);
        var add = new DynamicParameters();
        add.Add("Subject", "/");
        add.Add("Label", "");
        // FireLine is passed as the string "500" and read back as the number 500.
        add.Add("FireLine", "500");
        settings.DiskInfoAdd(add);
        Assert.Equal(500, Assert.Single(settings.GetAllDiskTables()).FireLine);

        var delete = new DynamicParameters();
        delete.Add("Subject", "/");
        settings.DiskInfoDelete(delete);
        Assert.Empty(settings.GetAllDiskTables());
    }

    [Fact]
    public void MailSettings_AreSaved_AndAFailedTestMailIsReported()
    {
        var settings = new SettingRepository(NewDb(), Type);
        // Listening on port 0 lets the OS pick a free port; stopping straight away leaves that
        // port closed, so the test mail meets a refused connection.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        string port = ((IPEndPoint)closed.LocalEndpoint).Port.ToString();
        closed.Stop();

        var p = new DynamicParameters();
        p.Add("SenderName", "ZoneEye");
        p.Add("SenderMail", "zoneeye@example.test");
        p.Add("SMTPHost", "127.0.0.1");
        p.Add("Port", port);
        p.Add("Account", "");
        p.Add("Password", "");
        p.Add("EnableSsl", false);
        settings.EmailServerSave(p);

        // MailServer is built with no arguments and must show the values just saved.
        var mail = new MailServer();
        Assert.Equal(("ZoneEye", "zoneeye@example.test", "127.0.0.1", port, false),
            (mail.SenderName, mail.SenderMail, mail.SMTPHost, mail.Port, mail.EnableSsl));
        var ex = Assert.Throws<SmtpException>(() => new EvnoRio.Utility().MailTo(mail, "admin@example.test", "測試信件", "測試OK"));
        // The refused connection arrives as a SocketException at the base of the SmtpException.
        Assert.Equal(SocketError.ConnectionRefused, Assert.IsType<SocketException>(ex.GetBaseException()).SocketErrorCode);
    }

    [Fact]
    public void CentralSync_SettingsAndSwitch_AreSavedAndLoaded_WithTheKeyEncrypted()
    {
        var db = NewDb();
        var sync = new SyncSettingRepository(db, Type);
        // The sync table is created before any read, and sync starts disabled.
        sync.EnsureTableExists();
        Assert.False(sync.IsSyncEnabled());

        sync.UpsertSyncSetting(new SyncSetting { ApiUrl = "http://127.0.0.1:5099", ApiKey = "key-123", IntervalMinutes = 7, BatchSize = 100 });
        sync.SetSyncEnabled(true);

        var loaded = sync.GetSyncSetting();
        Assert.Equal(("http://127.0.0.1:5099", "key-123", 7), (loaded.ApiUrl, loaded.ApiKey, loaded.IntervalMinutes));
        Assert.True(sync.IsSyncEnabled());
        using var conn = db.GetConnection();
        // Reads the raw column, bypassing the repository, to show the key is not stored as typed;
        // the next line shows AES_Decrypt recovers it.
        string stored = conn.QueryFirst<string>("SELECT ApiKey FROM SyncSetting");
        Assert.NotEqual("key-123", stored);
        Assert.Equal("key-123", EvnoRio.Utility.AES_Decrypt(stored));
    }

    [Fact]
    public void Password_ChangeWorks_AndResetRestoresTheDefault()
    {
        var settings = new SettingRepository(NewDb(), Type);
        LoginRule.ConnString = EvnoRio.Utility.ConnectionString; // read once at start in the program
        // factory is the default password that a login succeeds with before any change.
        const string factory = "ZoneEye@Admin1", strong = "N3w-Strong!Pass";

        // "short1!A" has 8 characters, below the minimum of 12; strong has 15, within 12 to 64.
        Assert.False(EvnoRio.Utility.IsPasswordValid("short1!A", 12, 64));
        Assert.True(EvnoRio.Utility.IsPasswordValid(strong, 12, 64));
        // The value handed out on a successful login is what ChangePwd takes as its second
        // argument and ResetPassword takes as its only one.
        Assert.True(LoginRule.IsLoginSuccess(factory, out string current));
        settings.ChangePwd(strong, current);
        Assert.False(LoginRule.IsLoginSuccess(factory, out _));

        Assert.True(LoginRule.IsLoginSuccess(strong, out string changed));
        // After the reset, the factory password logs in again.
        settings.ResetPassword(changed);
        Assert.True(LoginRule.IsLoginSuccess(factory, out _));
    }
}
