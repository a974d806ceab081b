/*
 * Records one disk space reading as a row of the DisksLog table. A provider is either injected or
 * built from the shared EvnoRio.Utility settings. Each insert takes its own connection from that
 * provider and disposes it when the method returns.
 */
using System.Text.Json;

using Dapper;

using EvnoRio.DataAccess;

namespace ZoneEyeLogWS.Repositories
{
    public class DiskLogRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        private readonly string _databaseType;

        // 依赖注入构造函数
        public DiskLogRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        // 兼容性构造函数（保留原有方式）
        public DiskLogRepository()
        {
            // Reads the database type and connection string from static shared settings, so every
            // instance built this way targets the same database.
            _databaseType = EvnoRio.Utility.DatabaseType;
            string connectionString = EvnoRio.Utility.ConnectionString;
            _dbProvider = DatabaseFactory.CreateDatabaseProvider(_databaseType, connectionString);
        }

        public void InsertDiskLog(string subject, long availableSpace, bool status, DateTime createDate)
        {
            using var connection = _dbProvider.GetConnection();
            connection.Open();

            // Dapper binds these placeholders by name, so each must match a property of the
            // anonymous object below; renaming only one side leaves that parameter unbound.
            string queryString = @"INSERT INTO DisksLog (Subject, AvailableSpace, Status, CreateDate)
                           VALUES (@Subject, @AvailableSpace, @Status, @CreateDate)";
            // 创建一个匿名对象来传递参数
            var parameters = new
            {
                Subject = subject,
                AvailableSpace = availableSpace,
                Status = status,
                CreateDate = createDate
            };

            // 使用Dapper执行插入
            connection.Execute(queryString, parameters);
        }


    }
}
