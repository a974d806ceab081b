/*
 * Keeps one SHA-256 hash row per archive zip path in the BackupZipHash table, together with its
 * size, creation time and origin fields. EnsureTableExists must run before the other methods.
 * Upsert writes or replaces a row by path, Get reads one row into BackupZipHashRow, and Delete
 * removes it. Each method opens its own connection. Table creation and upsert choose SQL Server or
 * SQLite syntax by comparing the stored type with "MSSQL".
 */
using Dapper;
using System;
using EvnoRio.DataAccess;

namespace EvnoRio.Repositories
{
    /// <summary>封存 zip 的 SHA256 雜湊表 CRUD。</summary>
    public class BackupZipHashRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        private readonly string _databaseType;

        /// <summary>
        /// A null argument throws ArgumentNullException. The parameterless constructor below
        /// instead reads the Utility settings and throws InvalidOperationException when either one
        /// is empty.
        /// </summary>
        public BackupZipHashRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider ?? throw new ArgumentNullException(nameof(dbProvider));
            _databaseType = databaseType ?? throw new ArgumentNullException(nameof(databaseType));
        }

        public BackupZipHashRepository()
        {
            _databaseType = Utility.DatabaseType;
            string connectionString = Utility.ConnectionString;
            if (string.IsNullOrEmpty(_databaseType) || string.IsNullOrEmpty(connectionString))
                throw new InvalidOperationException("Database configuration is missing.");
            _dbProvider = DatabaseFactory.CreateDatabaseProvider(_databaseType, connectionString);
        }

        /// <summary>建立資料表（若不存在）。</summary>
        public void EnsureTableExists()
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // ZipPath is the key on both engines. NVARCHAR(450) keeps it within SQL Server's
                // 900-byte index key size. SQLite's COLLATE NOCASE makes paths that differ only in
                // ASCII letter case the same key, while on SQL Server case handling follows the
                // column collation. CHAR(64) fits a hex-encoded SHA-256 digest.
                string createTableQuery = _databaseType == "MSSQL"
                    ? @"IF OBJECT_ID(N'BackupZipHash', N'U') IS NULL
                        CREATE TABLE BackupZipHash (
                            ZipPath   NVARCHAR(450) NOT NULL PRIMARY KEY,
                            Sha256    CHAR(64)      NOT NULL,
                            FileSize  BIGINT        NOT NULL,
                            CreatedAt DATETIME      NOT NULL,
                            BatchId   NVARCHAR(64)  NULL,
                            Service   NVARCHAR(20)  NULL,
                            Source    NVARCHAR(20)  NOT NULL)"
                    : @"CREATE TABLE IF NOT EXISTS BackupZipHash (
                        ZipPath   TEXT    NOT NULL PRIMARY KEY COLLATE NOCASE,
                        Sha256    TEXT    NOT NULL,
                        FileSize  INTEGER NOT NULL,
                        CreatedAt DATETIME NOT NULL,
                        BatchId   TEXT,
                        Service   TEXT,
                        Source    TEXT    NOT NULL)";
                connection.Execute(createTableQuery);
            }
        }

        /// <summary>寫入/覆蓋一筆 zip 雜湊（以 ZipPath 為鍵，SQLite/MSSQL 通用 upsert）。</summary>
        public void Upsert(BackupZipHashRow row)
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // On SQL Server, the row is updated first and inserted only when no row matched,
                // so an existing path is overwritten in place. SQLite's INSERT OR REPLACE deletes
                // the conflicting row and inserts a new one. Either way, one row per path remains,
                // holding all seven columns from row.
                string query = _databaseType == "MSSQL"
                    ? @"UPDATE BackupZipHash SET Sha256 = @Sha256, FileSize = @FileSize, CreatedAt = @CreatedAt, BatchId = @BatchId, Service = @Service, Source = @Source
                    WHERE ZipPath = @ZipPath;
                    IF @@ROWCOUNT = 0
                        INSERT INTO BackupZipHash (ZipPath, Sha256, FileSize, CreatedAt, BatchId, Service, Source)
                        VALUES (@ZipPath, @Sha256, @FileSize, @CreatedAt, @BatchId, @Service, @Source);"
                    : @"INSERT OR REPLACE INTO BackupZipHash (ZipPath, Sha256, FileSize, CreatedAt, BatchId, Service, Source)
                    VALUES (@ZipPath, @Sha256, @FileSize, @CreatedAt, @BatchId, @Service, @Source);";
                // Dapper binds each @name in the statement to the property of row with the same
                // name.
                connection.Execute(query, row);
            }
        }

        /// <summary>依 ZipPath 刪除一筆；不存在則無動作。</summary>
        public void Delete(string zipPath)
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                string query = "DELETE FROM BackupZipHash WHERE ZipPath = @ZipPath";
                connection.Execute(query, new { ZipPath = zipPath });
            }
        }

        /// <summary>依 ZipPath 取一筆 zip 雜湊；不存在則 null。</summary>
        public BackupZipHashRow Get(string zipPath)
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // Columns are selected by name so each maps onto the BackupZipHashRow property of
                // the same name.
                string query = "SELECT ZipPath, Sha256, FileSize, CreatedAt, BatchId, Service, Source FROM BackupZipHash WHERE ZipPath = @ZipPath";
                return connection.QueryFirstOrDefault<BackupZipHashRow>(query, new { ZipPath = zipPath });
            }
        }
    }

    /// <summary>BackupZipHash 表的一列資料。</summary>
    public class BackupZipHashRow
    {
        /// <summary>
        /// Columns that are NOT NULL in the table default to an empty string, so a row built
        /// without them still satisfies the constraint. BatchId and Service are nullable and
        /// default to null here.
        /// </summary>
        public string ZipPath { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long FileSize { get; set; }
        public DateTime CreatedAt { get; set; }
        public string BatchId { get; set; }
        public string Service { get; set; }
        public string Source { get; set; } = "";
    }
}
