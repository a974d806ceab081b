/*
 * Turns a configured database type string into the matching connection provider for SQL Server or
 * SQLite.
 */
namespace EvnoRio.DataAccess;

/// <summary>
/// 建立資料庫數據提供者的工廠類別（根據設定檔動態切換不同語法）。
/// </summary>
public static class DatabaseFactory
{
    /// <summary>
    /// 根據資料庫類型與連線字串，建立相對應資料庫供應器。
    /// 若類型不在支援清單內則拋出例外。
    /// </summary>
    public static IDatabaseProvider CreateDatabaseProvider(string databaseType, string connectionString)
    {
        // Matching is exact and case-sensitive, so any other text, including "sqlite", throws.
        return databaseType switch
        {
            "MSSQL" => new MSSQLProvider(connectionString),
            "SQLite" => new SQLiteProvider(connectionString),
            _ => throw new ArgumentException("未知的資料庫類型")
        };
    }
}
