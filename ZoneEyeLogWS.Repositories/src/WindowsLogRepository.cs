/*
 * Stores a snapshot of CPU, memory and network figures as one WindowsLog row. The figures are
 * rounded to one decimal before insertion. Each call opens and disposes its own connection from
 * the provider.
 */
using Dapper;

using EvnoRio.DataAccess;

namespace ZoneEyeLogWS.Repositories
{
    public class WindowsLogRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        private readonly string _databaseType;

        public WindowsLogRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        public WindowsLogRepository()
        {
            _databaseType = EvnoRio.Utility.DatabaseType;
            string connectionString = EvnoRio.Utility.ConnectionString;
            _dbProvider = DatabaseFactory.CreateDatabaseProvider(_databaseType, connectionString);
        }

        public void InsertWindowsLog(string subject, float cpuUsage, float memoryUsage, float networkSent, float networkReceived, DateTime createDate)
        {
            using var connection = _dbProvider.GetConnection();
            connection.Open();

            // The values bound below go through Math.Round, which widens each float to double,
            // keeps one decimal and rounds halves to even; for example, 45.67 is stored as 45.7.
            // Placeholder names must match the anonymous object's property names.
            string queryString = @"INSERT INTO WindowsLog (Subject, CPU, Memory, NetworkSent, NetworkReceived, CreateDate)
                           VALUES (@Subject, @CPU, @Memory, @NetworkSent, @NetworkReceived, @CreateDate)";
            // 创建一个匿名对象来传递参数
            var parameters = new
            {
                Subject = subject,
                CPU = Math.Round(cpuUsage, 1),
                Memory = Math.Round(memoryUsage, 1),
                NetworkSent = Math.Round(networkSent, 1),
                NetworkReceived = Math.Round(networkReceived, 1),
                CreateDate = createDate
            };

            // 使用Dapper执行插入
            connection.Execute(queryString, parameters);
        }


    }
}
