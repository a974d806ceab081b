using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using EvnoRio.DataAccess;


namespace ZoneEyeDataSync
{
    /// <summary>
    /// 檢查資料庫結構的工具類
    /// </summary>
    public class DatabaseSchemaChecker
    {
        /// <summary>
        /// 檢查 SQLite 資料表結構
        /// </summary>
        public static async Task CheckEventLogTableAsync()
        {
            Console.WriteLine("=== 檢查本地 SQLite EventLog 資料表結構 ===");

            try
            {
                // The provider type is fixed to "SQLite" here and does not follow
                // Utility.DatabaseType, but the connection string still comes from Utility.
                var dbProvider = EvnoRio.DataAccess.DatabaseFactory.CreateDatabaseProvider("SQLite", EvnoRio.Utility.ConnectionString);
                using var connection = dbProvider.GetConnection();
                connection.Open();

                // 1. 檢查 WindowsEventLog 表是否存在
                var tableExists = await connection.QuerySingleOrDefaultAsync<int>(
                    "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='WindowsEventLog'");

                // The COUNT from sqlite_master is 0 when no table has this exact name and 1 when
                // it exists.
                if (tableExists > 0)
                {
                    Console.WriteLine("✅ WindowsEventLog 表存在");

                    // 2. 檢查 WindowsEventLog 表結構
                    var columns = await connection.QueryAsync(
                        "PRAGMA table_info(WindowsEventLog)");

                    Console.WriteLine("\n📋 WindowsEventLog 表結構:");
                    foreach (var column in columns)
                    {
                        // Each row from Dapper's non-generic query is a dynamic DapperRow, and
                        // this cast allows columns to be read by name.
                        var colDict = (IDictionary<string, object>)column;
                        var name = colDict["name"].ToString();
                        var type = colDict["type"].ToString();
                        var notNull = colDict["notnull"].ToString() == "1" ? "NOT NULL" : "";
                        var primaryKey = colDict["pk"].ToString() == "1" ? "PRIMARY KEY" : "";

                        Console.WriteLine($"  - {name}: {type} {notNull} {primaryKey}");
                    }

                    // 3. 檢查資料筆數
                    var count = await connection.QuerySingleAsync<int>(
                        "SELECT COUNT(*) FROM WindowsEventLog");
                    Console.WriteLine($"\n📊 資料筆數: {count}");

                    // 4. 檢查最新資料
                    if (count > 0)
                    {
                        var sample = await connection.QueryAsync(@"
                            SELECT Source, EventNo, Content, CreateDate 
                            FROM WindowsEventLog 
                            ORDER BY CreateDate DESC 
                            LIMIT 5");

                        Console.WriteLine("\n🔍 資料樣本 (最新5筆):");
                        foreach (var row in sample)
                        {
                            var rowDict = (IDictionary<string, object>)row;
                            Console.WriteLine($"  Source: {rowDict["Source"]}, EventNo: {rowDict["EventNo"]}");
                            // Content is cut to at most 50 characters, and "..." is always
                            // appended. For example, a 120-character value prints 50 characters
                            // plus "...", a 3-character value prints in full plus "...", and a
                            // null value prints only "...".
                            Console.WriteLine($"  Content: {rowDict["Content"]?.ToString()?.Substring(0, Math.Min(50, rowDict["Content"]?.ToString()?.Length ?? 0))}...");
                            Console.WriteLine($"  CreateDate: {rowDict["CreateDate"]}");
                            Console.WriteLine();
                        }
                    }
                }
                else
                {
                    Console.WriteLine("❌ WindowsEventLog 表不存在");
                }

                // 5. 檢查 SyncStatus 表結構
                await CheckSyncStatusTableAsync(connection);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ 檢查過程發生錯誤: {ex.Message}");
            }
        }

        /// <summary>
        /// 檢查 SyncStatus 表結構
        /// </summary>
        private static async Task CheckSyncStatusTableAsync(IDbConnection connection)
        {
            Console.WriteLine("\n=== 檢查 SyncStatus 表 ===");

            var tableExists = await connection.QuerySingleOrDefaultAsync<int>(
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SyncStatus'");

            if (tableExists > 0)
            {
                Console.WriteLine("✅ SyncStatus 表存在");

                // Every SyncStatus row is returned, in no set order.
                var syncStatus = await connection.QueryAsync(
                    "SELECT TableName, LastSyncId, LastSyncTime FROM SyncStatus");

                // Dapper buffers results by default, so Any() here does not consume rows that the
                // loop below needs.
                if (syncStatus.Any())
                {
                    Console.WriteLine("\n📋 現有同步狀態:");
                    foreach (var status in syncStatus)
                    {
                        var statusDict = (IDictionary<string, object>)status;
                        Console.WriteLine($"  表名: {statusDict["TableName"]}, " +
                                        $"最後同步ID: {statusDict["LastSyncId"]}, " +
                                        $"同步時間: {statusDict["LastSyncTime"]}");
                    }
                }
                else
                {
                    Console.WriteLine("  目前沒有同步狀態記錄");
                }
            }
            else
            {
                Console.WriteLine("❌ SyncStatus 表不存在");
            }
        }
    }
}
