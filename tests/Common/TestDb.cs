using System.IO;
using Microsoft.Data.Sqlite;

/// <summary>
/// Test helper: a fresh SQLite database built from the shipped schema (Data/schema.sql), with
/// EvnoRio.Utility pointed at it and at a config.ini of its own, so each test works on its own files as the programs
/// do on HashFile.db3 and config.ini. Everything is made in one temporary folder, removed when the test run ends.
/// </summary>
public static class TestDb
{
    private static readonly string Root = MakeRoot();

    private static string MakeRoot()
    {
        string root = Path.Combine(Path.GetTempPath(), "ze-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        EventHandler remove = (s, e) =>
        {
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
        AppDomain.CurrentDomain.DomainUnload += remove;
        AppDomain.CurrentDomain.ProcessExit += remove;
        return root;
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Security.sln"))) dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("Security.sln not found above the test folder.");
        }
    }

    /// <summary>Creates a database from the schema and points EvnoRio.Utility at it and at an empty config.ini; returns its path.</summary>
    public static string Create()
    {
        string path = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".db3");
        string cs = "Data Source=" + path;
        using (var conn = new SqliteConnection(cs))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = File.ReadAllText(Path.Combine(RepoRoot, "Data", "schema.sql"));
            cmd.ExecuteNonQuery();
        }
        SqliteConnection.ClearAllPools();
        EvnoRio.Utility.DatabaseType = "SQLite";
        EvnoRio.Utility.ConnectionString = cs;
        EvnoRio.Utility.ConfigReader = new EvnoRio.IniConfigReader(Path.ChangeExtension(path, ".ini"));
        return path;
    }

    /// <summary>A new empty temporary folder.</summary>
    public static string TempDir()
    {
        string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
