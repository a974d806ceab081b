using System.IO;
using Microsoft.Data.Sqlite;

/// <summary>
/// Test helper: a fresh SQLite database built from the shipped schema (Data/schema.sql), with
/// EvnoRio.Utility pointed at it, so each test works on its own file as the programs do on HashFile.db3.
/// </summary>
public static class TestDb
{
    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Security.sln"))) dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("Security.sln not found above the test folder.");
        }
    }

    /// <summary>Creates a database from the schema and points EvnoRio.Utility at it; returns its path.</summary>
    public static string Create()
    {
        string path = Path.Combine(Path.GetTempPath(), "ze-test-" + Guid.NewGuid().ToString("N") + ".db3");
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
        return path;
    }

    /// <summary>A new empty temporary folder.</summary>
    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ze-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
