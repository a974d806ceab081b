/*
 * Reads and writes the LogFileTable table, which records log files by folder, path, name, log
 * date, hash and creation time. The constructors pick a provider in the same way as the other
 * repositories. Each method takes a fresh connection, runs one statement through Dapper and
 * disposes the connection on return.
 */
using System.Collections.Generic;

using Dapper;

using EvnoRio.DataAccess;

namespace ZoneEyeLogWS.Repositories
{
    public class LogFileTableRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        private readonly string _databaseType;

        public LogFileTableRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        public LogFileTableRepository()
        {
            _databaseType = EvnoRio.Utility.DatabaseType;
            string connectionString = EvnoRio.Utility.ConnectionString;
            _dbProvider = DatabaseFactory.CreateDatabaseProvider(_databaseType, connectionString);
        }

        public IEnumerable<LogFileTable> GetAllLogFile()
        {
            // There is no explicit Open here: Dapper opens a closed connection for the call and
            // closes it again afterwards.
            using var connection = _dbProvider.GetConnection();

            // Windows端SQL Server不需要SCHEMA前缀
            string queryString = _databaseType == "MSSQL"
                ? "SELECT * FROM LogFileTable ORDER BY CreateDate"
                : "SELECT * FROM LogFileTable ORDER BY CreateDate";

            // Dapper buffers results by default, so all rows are read before the using declaration
            // disposes the connection. Only columns matching LogFileTable's properties are filled,
            // and the rest are ignored.
            return connection.Query<LogFileTable>(queryString);
        }

        /// <summary>
        /// hashValue may be null, and Dapper then writes a database NULL into Hash.
        /// </summary>
        public void InsertLogFileTable(string folder, string fileName, string? hashValue, string filePath, DateTime logDate, DateTime createDate)
        {
            using var connection = _dbProvider.GetConnection();

            // Windows端SQL Server不需要SCHEMA前缀
            string queryString = _databaseType == "MSSQL"
                ? "INSERT INTO LogFileTable(Folder,FilePath,FileName,LogDate,Hash,CreateDate) VALUES(@Folder,@FilePath,@FileName,@LogDate,@Hash,@CreateDate)"
                : "INSERT INTO LogFileTable(Folder,FilePath,FileName,LogDate,Hash,CreateDate) VALUES(@Folder,@FilePath,@FileName,@LogDate,@Hash,@CreateDate)";

            var parameters = new
            {
                Folder = folder,
                FilePath = filePath,
                FileName = fileName,
                LogDate = logDate,
                Hash = hashValue,
                CreateDate = createDate
            };

            connection.Execute(queryString, parameters);
        }

        /// <summary>
        /// Row shape for GetAllLogFile. Dapper matches properties to column names, so renaming one
        /// stops that column from being filled.
        /// </summary>
        public class LogFileTable
        {
            public string Folder { get; set; }
            public string FilePath { get; set; }
        }
    }
}
