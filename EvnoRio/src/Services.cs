/*
 * Seeds the RunServices table so that the host-monitoring checks start enabled. AddStartServices
 * opens a connection for the configured database type and creates the table if it is missing. It
 * then inserts an enabled row for each listed check that has no row yet.
 */
using Dapper;
using EvnoRio.DataAccess;

namespace EvnoRio;

/// <summary>RunServices（服務啟用旗標）的預設紀錄。</summary>
public class Services
{
    /// <summary>主機資訊監控的各項檢查：預設啟用（之後可由中央下發或設定關閉）。</summary>
    private static readonly string[] StartServices = { "WindowsChecker", "DiskSpaceChecker", "WindowsEventsChecker", "IISLogChecker" };

    /// <summary>確保 RunServices 表存在，並替尚無紀錄的檢查服務補一筆啟用紀錄；既有紀錄不動。</summary>
    public void AddStartServices()
    {
        string databaseType = Utility.DatabaseType;
        using var conn = DatabaseFactory.CreateDatabaseProvider(databaseType, Utility.ConnectionString).GetConnection();
        conn.Open();
        // The MSSQL branch tests OBJECT_ID before creating the table; every other database type
        // uses CREATE TABLE IF NOT EXISTS.
        conn.Execute(databaseType == "MSSQL"
            ? @"IF OBJECT_ID(N'RunServices', N'U') IS NULL
                CREATE TABLE RunServices (ServiceName NVARCHAR(100), isEnabled INT DEFAULT 0)"
            : "CREATE TABLE IF NOT EXISTS RunServices (ServiceName TEXT, isEnabled INTEGER DEFAULT 0)");
        foreach (string name in StartServices)
        {
            // Each name is counted before inserting. A row that already exists, even one with
            // isEnabled 0, is left as it is.
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM RunServices WHERE ServiceName = @ServiceName", new { ServiceName = name }) == 0)
                conn.Execute("INSERT INTO RunServices (ServiceName, isEnabled) VALUES (@ServiceName, 1)", new { ServiceName = name });
        }
    }
}
