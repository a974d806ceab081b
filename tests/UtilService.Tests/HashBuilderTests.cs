/*
 * Runs HashBuilder.RebuildAllHashes on a database set up through the folder and exclusion
 * repositories, and runs the utility service program as a child process to check how it fails. The
 * rebuild hashes each folder's files after exclusions, stores the results in FolderTable and
 * FileTable, zips a backup when a backup path is set, and writes Skip rows to ActionLog. The
 * second test needs unshare, mount and mono on the host.
 */
using System.Diagnostics;
using System.IO;
using Dapper;
using EvnoRio;
using EvnoRio.DataAccess;
using ZoneEye.Module.Repositories;
using ZoneEyeUtilService;

public class HashBuilderTests
{
    [Fact]
    public void RebuildAllHashes_HashesAndBacksUpEachFolder_SkipsMissingOnesAndBackupWithoutPath()
    {
        // HashBuilder keeps the first database it sees, so its jobs share this one test.
        TestDb.Create();
        // missing is never created, so folder B points at a path that does not exist.
        string tmpOnly = TestDb.TempDir(), a = TestDb.TempDir(), backup = TestDb.TempDir(), missing = a + "-missing";
        File.WriteAllText(Path.Combine(tmpOnly, "only.tmp"), "x");
        Directory.CreateDirectory(Path.Combine(a, "sub"));
        Directory.CreateDirectory(Path.Combine(a, "skip"));
        foreach (var f in new[] { "keep.txt", "sub/keep.txt", "secret.txt", "skip/x.txt" })
            File.WriteAllText(Path.Combine(a, f), f);
        var db = DatabaseFactory.CreateDatabaseProvider(Utility.DatabaseType, Utility.ConnectionString);
        var folders = new FolderRepository(db, Utility.DatabaseType);
        folders.InsertFolder("TmpOnly", tmpOnly);   // every file excluded: an empty structure, hashed like any other
        folders.InsertFolder("A", a);
        folders.InsertFolder("B", missing);
        var excludes = new ExcludePathRepository(db, Utility.DatabaseType);
        // Three exclusion kinds for A: the skip folder, the single file secret.txt and a global
        // *.tmp name.
        excludes.InsertExcludePath("A", Path.Combine(a, "skip"));
        excludes.InsertBatchExcludeFiles(new List<string> { Path.Combine(a, "secret.txt") }, "A");
        excludes.InsertGlobalExcludeFiles("*.tmp", "");
        using var conn = db.GetConnection();
        conn.Execute("UPDATE Setting SET BackupPath = @backup", new { backup });

        // The count is 2: TmpOnly and A are hashed and B is skipped. Only A's two keep.txt files
        // reach FileTable, sorted by path.
        Assert.Equal(2, HashBuilder.RebuildAllHashes("batch1"));
        Assert.Equal(new[] { Path.Combine(a, "keep.txt"), Path.Combine(a, "sub", "keep.txt") },
            conn.Query<string>("SELECT FilePath FROM FileTable ORDER BY FilePath"));
        Assert.NotEmpty(Directory.GetFiles(backup, "*.zip", SearchOption.AllDirectories));
        var folderA = conn.QuerySingle("SELECT Hash, LastCheckDate FROM FolderTable WHERE Folder = 'A'");
        Assert.False(string.IsNullOrEmpty((string)folderA.Hash));
        Assert.NotNull(folderA.LastCheckDate);
        // B's hash stays null; TmpOnly's equals HashString of the empty structure string.
        Assert.Null(conn.QuerySingle<string>("SELECT Hash FROM FolderTable WHERE Folder = 'B'"));
        Assert.Equal(Utility.HashString(""), conn.QuerySingle<string>("SELECT Hash FROM FolderTable WHERE Folder = 'TmpOnly'"));
        // The missing folder gets one Skip row under this batch id.
        Assert.Equal(1, conn.QuerySingle<int>("SELECT COUNT(*) FROM ActionLog WHERE BatchId = 'batch1' AND Target = @missing AND Result = 'Skip'", new { missing }));

        // With no backup path the hashes are still rebuilt, but A's backup is logged as Skip.
        conn.Execute("UPDATE Setting SET BackupPath = ''");
        Assert.Equal(2, HashBuilder.RebuildAllHashes("batch2"));
        Assert.Equal(1, conn.QuerySingle<int>("SELECT COUNT(*) FROM ActionLog WHERE BatchId = 'batch2' AND Target = @a AND Result = 'Skip'", new { a }));
    }

    [Fact]
    public void UtilService_EndsWithNonZeroCode_AndRestartsTheListedServices_WhenTheRebuildFails()
    {
        // The program keeps its data in /usr/share/PrinoRen under Mono; the child sees an empty folder mounted there
        // (its own mount namespace), so it starts with no database and the rebuild fails.
        string data = TestDb.TempDir(), exe = typeof(ZoneEyeUtilWorker).Assembly.Location, state = Path.Combine(data, "services.tsv");
        // The folder must exist to serve as the mount point for the child's bind mount.
        Directory.CreateDirectory("/usr/share/PrinoRen");
        Directory.CreateDirectory(Path.Combine(data, "ZoneEye", "Logs"));
        // RecoverServices.txt lists services to restart, one per line, and the state row starts
        // with the log service Stopped.
        File.WriteAllText(Path.Combine(data, "ZoneEye", "Logs", "RecoverServices.txt"), "ZoneEyeLogs\n");
        File.WriteAllText(state, "ZoneEyeLogs\tStopped\tAutomatic\t\n");
        // unshare -m gives the child its own mount namespace, so the bind mount replaces the data
        // folder only for the child; exec lets the exit code be mono's.
        var start = new ProcessStartInfo("unshare", $"-m sh -c 'mount --bind \"{data}\" /usr/share/PrinoRen && exec mono \"{exe}\"'")
        { UseShellExecute = false };
        start.EnvironmentVariables["SERVICECONTROL_STATE"] = state;
        using var child = Process.Start(start);
        // A child still running after 60 s is killed so the run cannot hang, and the assert below
        // reports it.
        bool ended = child.WaitForExit(60000);
        if (!ended) child.Kill();

        Assert.True(ended, "the utility service was still running 60 s after its failure");
        Assert.NotEqual(0, child.ExitCode);
        // The listed service must be Running after the failure.
        Assert.StartsWith("ZoneEyeLogs\tRunning", File.ReadAllText(state));
    }
}
