/*
 * Inserts Windows event log entries into the WindowsEventLog table with Dapper, over a connection
 * from an IDatabaseProvider. The provider and database type are either passed in or built from
 * Utility settings. Each insert opens its own connection and disposes it when the call returns.
 */
using System;
using System.Data;
using Dapper;
using EvnoRio;
using EvnoRio.DataAccess;

namespace ZoneEyeLogWS.Repositories
{
    public class WindowsEventLogRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        /// <summary>
        /// Compared with "MSSQL" in InsertEventLog to pick the SQL text.
        /// </summary>
        private readonly string _databaseType;

        public WindowsEventLogRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        /// <summary>
        /// Reads Utility's type and connection string once, then has DatabaseFactory build the
        /// provider.
        /// </summary>
        public WindowsEventLogRepository()
        {
            _databaseType = Utility.DatabaseType;
            var connectionString = Utility.ConnectionString;
            _dbProvider = DatabaseFactory.CreateDatabaseProvider(_databaseType, connectionString);
        }

        public void InsertEventLog(string source, int eventNo, string content, DateTime createDate)
        {
            using IDbConnection conn = _dbProvider.GetConnection();
            // CreateDate is the given local time, as in the other logs.
            var sql = _databaseType == "MSSQL"
                ? "INSERT INTO WindowsEventLog(Source, EventNo, Content, CreateDate) VALUES(@Source, @EventNo, @Content, @CreateDate);"
                : "INSERT INTO WindowsEventLog(Source, EventNo, Content, CreateDate) VALUES(@Source, @EventNo, @Content, @CreateDate);";
            // Dapper binds each anonymous-object property to the @-parameter of the same name, so
            // renaming one breaks the insert.
            conn.Execute(sql, new { Source = source, EventNo = eventNo, Content = content, CreateDate = createDate });
        }
    }
}
