/*
 * Writes one row to the CompareLog table per call, using Dapper over a connection from a database
 * provider that is either passed in or built from the global database type and connection string.
 */
using Dapper;
using System;

namespace ZoneEyeLogWS.Repositories
{
    public class CompareLogRepository
    {
        private readonly EvnoRio.DataAccess.IDatabaseProvider _dbProvider;
        /// <summary>
        /// Compared with "MSSQL" by exact, case-sensitive string equality when the insert statement
        /// is picked.
        /// </summary>
        private readonly string _databaseType;

        public CompareLogRepository(EvnoRio.DataAccess.IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        public CompareLogRepository()
        {
            _databaseType = EvnoRio.Utility.DatabaseType;
            string connStr = EvnoRio.Utility.ConnectionString;
            // The same type string selects both the provider here and, later, the SQL text.
            _dbProvider = EvnoRio.DataAccess.DatabaseFactory.CreateDatabaseProvider(_databaseType, connStr);
        }

        // 寫入 CompareLog 記錄
        public void InsertCompareLog(string folder, string filePath, string fileName,
                                     string errType, DateTime createDate, EvnoRio.Enum.SysLogType logType)
        {
            // Each insert gets its own connection, disposed when the block ends, so no connection
            // is held between calls.
            using (var conn = _dbProvider.GetConnection())
            {
                string sql = _databaseType == "MSSQL"
                    ? "INSERT INTO CompareLog(Folder,FilePath,FileName,ErrType,CreateDate,LogType) VALUES(@Folder,@FilePath,@FileName,@ErrType,@CreateDate,@LogType)"
                    : "INSERT INTO CompareLog(Folder,FilePath,FileName,ErrType,CreateDate,LogType) VALUES(@Folder,@FilePath,@FileName,@ErrType,@CreateDate,@LogType)";

                // Dapper binds each anonymous-object property to the @-parameter of the same name,
                // and the enum goes in as its underlying integer value.
                conn.Execute(sql, new { Folder = folder, FilePath = filePath, FileName = fileName,
                                       ErrType = errType, CreateDate = createDate, LogType = logType });
            }
        }
    }
}
