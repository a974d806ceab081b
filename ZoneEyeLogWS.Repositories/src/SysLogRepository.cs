/*
 * Writes one summary row into SysLog per call, recording a log type, a file count, a count of
 * failed matches, the folder and a timestamp. Provider choice and connection handling follow the
 * same pattern as the other repositories.
 */
using Dapper;

using EvnoRio.DataAccess;
using EvnoRio.Enum;

namespace ZoneEyeLogWS.Repositories
{
    public class SysLogRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        private readonly string _databaseType;

        public SysLogRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        public SysLogRepository()
        {
            _databaseType = EvnoRio.Utility.DatabaseType;
            string connectionString = EvnoRio.Utility.ConnectionString;
            _dbProvider = DatabaseFactory.CreateDatabaseProvider(_databaseType, connectionString);
        }

        public void InsertSysLog(SysLogType logType, int fileCount, int matchFail, string folder, DateTime createDate)
        {
            // The connection is not opened here; Dapper opens it for Execute and closes it
            // afterwards.
            using var connection = _dbProvider.GetConnection();

            // Windows端SQL Server不需要SCHEMA前缀
            string queryString = _databaseType == "MSSQL"
                ? "INSERT INTO SysLog(CreateDate,FileCount,MatchFail,Folder,LogType) VALUES(@CreateDate,@FileCount,@MatchFail,@Folder,@LogType)"
                : "INSERT INTO SysLog(CreateDate,FileCount,MatchFail,Folder,LogType) VALUES(@CreateDate,@FileCount,@MatchFail,@Folder,@LogType)";

            // LogType is an enum, which Dapper sends as its underlying numeric value, so the
            // column holds numbers rather than names.
            var parameters = new
            {
                LogType = logType,
                FileCount = fileCount,
                MatchFail = matchFail,
                Folder = folder,
                CreateDate = createDate
            };

            connection.Execute(queryString, parameters);
        }
    }
}
