/*
 * Gives file-integrity checking its database access. GetProtectedFiles reads the baseline folder,
 * path and hash rows from ProtectedFiles, and InsertIntegrityLog records one outcome per call in
 * IntegrityLog. The repository either gets its provider and database type from the caller, or
 * builds them from Utility's static values through the parameterless constructor. Each query opens
 * its own connection and disposes it before returning.
 */
using System;
using System.Collections.Generic;
using Dapper;
using EvnoRio;
using EvnoRio.DataAccess;

namespace ZoneEyeScanWS.Repositories
{
    /// <summary>
    /// 資料存取層：負責資料庫連線與特定查詢
    /// </summary>
    public class FileIntegrityRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        private readonly string _databaseType;

        public FileIntegrityRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        // 無參數建構函數：由 Utility 取得資料庫類型與連線字串
        public FileIntegrityRepository()
        {
            // Utility.DatabaseType and Utility.ConnectionString are read once here, and the
            // provider is built from them immediately, so later changes to them do not reach this
            // instance.
            _databaseType = Utility.DatabaseType;
            string connectionString = Utility.ConnectionString;

            // 根據資料庫類型來創建對應的連線提供者
            _dbProvider = DatabaseFactory.CreateDatabaseProvider(_databaseType, connectionString);
        }

        /// <summary>
        /// 取得所有受保護的檔案(基準資料)
        /// </summary>
        public IEnumerable<FileRecord> GetProtectedFiles()
        {
            using var db = _dbProvider.GetConnection();

            string query = @"SELECT Folder, FilePath, Hash FROM ProtectedFiles";
            // Dapper buffers the rows by default, so they are in memory before the connection is
            // disposed. Only the three selected columns fill each FileRecord.
            return db.Query<FileRecord>(query);
        }

        /// <summary>
        /// 寫入完整性比對紀錄
        /// </summary>
        public void InsertIntegrityLog(string folder, string filePath, string status, DateTime timestamp)
        {
            using var db = _dbProvider.GetConnection();

            string query = @"INSERT INTO IntegrityLog (Folder, FilePath, Status, Timestamp)
                           VALUES (@Folder, @FilePath, @Status, @Timestamp)";

            // status is stored as given, with no check of its value.
            db.Execute(query, new
            {
                Folder = folder,
                FilePath = filePath,
                Status = status,
                Timestamp = timestamp
            });
        }
    }

    /// <summary>
    /// 檔案記錄模型
    /// </summary>
    public class FileRecord
    {
        public required string Folder { get; set; }
        public required string FilePath { get; set; }
        public required string Hash { get; set; }
    }
}
