/*
 * Reads the configured database's settings and prints them to the console without changing
 * anything. A provider is built from Utility's database type and connection string, and one open
 * connection serves both queries in turn. The first row of Setting is written as JSON, and then
 * each RunServices row is written as its own JSON line.
 */
using Dapper;
using System;
using System.Threading.Tasks;
using System.Text.Json;
using EvnoRio; // Use for Utility.DatabaseType and Utility.ConnectionString
using EvnoRio.DataAccess; // Use for DatabaseFactory and IDatabaseProvider

namespace ZoneEyeDataSync
{
    public static class CheckHostSettingsApplied
    {
        public static async Task RunAsync()
        {
            // 使用 Utility 的 DatabaseType 和 ConnectionString
            var dbProvider = DatabaseFactory.CreateDatabaseProvider(Utility.DatabaseType, Utility.ConnectionString);

            using var connection = dbProvider.GetConnection();
            connection.Open();

            Console.WriteLine("=== Setting 表 ===");
            // QueryFirstOrDefaultAsync keeps only the first row, so any extra Setting rows are
            // ignored. An empty table yields null, which the next line reports instead of
            // serializing.
            var setting = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT ReceiveMail, PeriodTime, DiskCheckPeriodTime, WinCheckPeriodTime, EventsCheckPeriodTime, IISLogCheckPeriodTime, NetAdapter, EventsCode, CpuThreshold, MemoryThreshold FROM Setting");
            Console.WriteLine(setting == null ? "（無資料）" : JsonSerializer.Serialize(setting));


            Console.WriteLine("=== RunServices 表 ===");
            var services = await connection.QueryAsync<dynamic>("SELECT ServiceName, isEnabled FROM RunServices");
            // Each row is printed on its own line. An empty RunServices table leaves only the
            // header.
            foreach (var svc in services)
            {
                Console.WriteLine(JsonSerializer.Serialize(svc));
            }

        }
    }
}
