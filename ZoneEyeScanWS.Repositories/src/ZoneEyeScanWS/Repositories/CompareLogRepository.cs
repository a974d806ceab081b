/*
 * Appends one row to the CompareLog table per InsertCompareLog call, taking a connection from the
 * injected provider and disposing it when the call returns.
 */
using Dapper;
using System;

using EvnoRio;
using EvnoRio.DataAccess;

namespace ZoneEyeScanWS.Repositories
{
    public class CompareLogRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        private readonly string _databaseType;

        public CompareLogRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        // 插入 CompareLog
        public void InsertCompareLog(string folder, string filePath, string fileName, string errType, DateTime createDate, string logType)
        {
            using var db = _dbProvider.GetConnection();
            string query = _databaseType == "MSSQL"
                ? "INSERT INTO CompareLog (Folder, FilePath, FileName, ErrType, CreateDate, LogType) " +
                  "VALUES (@Folder, @FilePath, @FileName, @ErrType, @CreateDate, @LogType)"
                : "INSERT INTO CompareLog (Folder, FilePath, FileName, ErrType, CreateDate, LogType) " +
                  "VALUES (@Folder, @FilePath, @FileName, @ErrType, @CreateDate, @LogType)";

            // Each argument maps to the same-named parameter. createDate is stored as passed, so
            // the timestamp comes from the caller and not from the database.
            db.Execute(query, new
            {
                Folder = folder,
                FilePath = filePath,
                FileName = fileName,
                ErrType = errType,
                CreateDate = createDate,
                LogType = logType
            });
        }
    }
}
