/*
 * Records rule pack imports in a MelnerioRulePack table, writing MSSQL-specific SQL when the
 * configured type is "MSSQL" and a second dialect otherwise. Each public method opens its own
 * connection and first runs Ensure, so the table is created on first use and callers need not call
 * EnsureTableExists beforehand. SetCurrent clears the current flag on every row and inserts the
 * new pack flagged current, all in one transaction. GetCurrent reads that flagged row back, and
 * GetHistory lists rows newest first by Id. MelnerioRulePackRecord carries each row's columns,
 * matched by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using EvnoRio.DataAccess;

namespace EvnoRio.Repositories
{
    public class MelnerioRulePackRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        /// <summary>
        /// Compared with the exact string "MSSQL" to choose the SQL dialect, so any other value,
        /// including a differently cased one, gets the IF NOT EXISTS and LIMIT variants.
        /// </summary>
        private readonly string _databaseType;

        public MelnerioRulePackRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider ?? throw new ArgumentNullException(nameof(dbProvider));
            _databaseType = databaseType ?? throw new ArgumentNullException(nameof(databaseType));
        }

        /// <summary>
        /// Reads the type and connection string from Utility and throws InvalidOperationException
        /// when either is null or empty, before any provider is created.
        /// </summary>
        public MelnerioRulePackRepository()
        {
            _databaseType = Utility.DatabaseType;
            var conn = Utility.ConnectionString;
            if (string.IsNullOrEmpty(_databaseType) || string.IsNullOrEmpty(conn))
                throw new InvalidOperationException("Database configuration is missing.");
            _dbProvider = DatabaseFactory.CreateDatabaseProvider(_databaseType, conn);
        }

        public void EnsureTableExists()
        {
            using var connection = _dbProvider.GetConnection();
            connection.Open();
            Ensure(connection);
        }

        /// <summary>
        /// Both DDL variants check for the table before creating it, so running this ahead of every
        /// query costs a round trip but never fails on an existing table.
        /// </summary>
        private void Ensure(System.Data.IDbConnection connection)
        {
            var ddl = _databaseType == "MSSQL"
                ? @"IF OBJECT_ID(N'MelnerioRulePack', N'U') IS NULL
                        CREATE TABLE MelnerioRulePack (
                            Id INT IDENTITY(1,1) PRIMARY KEY,
                            PackId NVARCHAR(40) NOT NULL,
                            Version NVARCHAR(20) NOT NULL,
                            IssuedAt NVARCHAR(40) NULL,
                            ImportedAt DATETIME NOT NULL,
                            ImportedBy NVARCHAR(200) NULL,
                            RuleCount INT NOT NULL,
                            Sha256 NVARCHAR(64) NOT NULL,
                            Note NVARCHAR(500) NULL,
                            IsCurrent INT NOT NULL DEFAULT 0)"
                : @"CREATE TABLE IF NOT EXISTS MelnerioRulePack (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        PackId TEXT NOT NULL,
                        Version TEXT NOT NULL,
                        IssuedAt TEXT NULL,
                        ImportedAt DATETIME NOT NULL,
                        ImportedBy TEXT NULL,
                        RuleCount INTEGER NOT NULL,
                        Sha256 TEXT NOT NULL,
                        Note TEXT NULL,
                        IsCurrent INTEGER NOT NULL DEFAULT 0)";
            connection.Execute(ddl);
        }

        /// <summary>
        /// ORDER BY Id DESC picks the newest row if more than one is flagged current. The result is
        /// null when none is, as on a freshly created table.
        /// </summary>
        public MelnerioRulePackRecord? GetCurrent()
        {
            using var connection = _dbProvider.GetConnection();
            connection.Open();
            Ensure(connection);
            return connection.Query<MelnerioRulePackRecord>(
                "SELECT Id, PackId, Version, IssuedAt, ImportedAt, ImportedBy, RuleCount, Sha256, Note, IsCurrent " +
                "FROM MelnerioRulePack WHERE IsCurrent = 1 ORDER BY Id DESC")
                .FirstOrDefault();
        }

        public List<MelnerioRulePackRecord> GetHistory(int max = 20)
        {
            // Clamps the row count to 1..200: 0 becomes 1, 500 becomes 200, and 20 stays 20.
            max = Math.Min(Math.Max(max, 1), 200);
            using var connection = _dbProvider.GetConnection();
            connection.Open();
            Ensure(connection);
            var sql = _databaseType == "MSSQL"
                ? "SELECT TOP (@Max) Id, PackId, Version, IssuedAt, ImportedAt, ImportedBy, RuleCount, Sha256, Note, IsCurrent " +
                  "FROM MelnerioRulePack ORDER BY Id DESC"
                : "SELECT Id, PackId, Version, IssuedAt, ImportedAt, ImportedBy, RuleCount, Sha256, Note, IsCurrent " +
                  "FROM MelnerioRulePack ORDER BY Id DESC LIMIT @Max";
            return connection.Query<MelnerioRulePackRecord>(sql, new { Max = max }).ToList();
        }

        public void SetCurrent(MelnerioRulePackRecord record)
        {
            using var connection = _dbProvider.GetConnection();
            connection.Open();
            Ensure(connection);
            // Both statements share this transaction, so a failed insert also undoes the clearing
            // of the old flag and the previous pack stays current.
            using var transaction = connection.BeginTransaction();
            connection.Execute("UPDATE MelnerioRulePack SET IsCurrent = 0 WHERE IsCurrent = 1",
                transaction: transaction);
            // Dapper fills the named parameters from the record's properties. The record's Id and
            // IsCurrent are not used: the database assigns Id, and the literal 1 sets the flag.
            connection.Execute(
                @"INSERT INTO MelnerioRulePack (PackId, Version, IssuedAt, ImportedAt, ImportedBy, RuleCount, Sha256, Note, IsCurrent)
                  VALUES (@PackId, @Version, @IssuedAt, @ImportedAt, @ImportedBy, @RuleCount, @Sha256, @Note, 1)",
                record, transaction: transaction);
            transaction.Commit();
        }
    }

    /// <summary>
    /// Row shape for MelnerioRulePack; IsCurrent is 1 for the current pack and 0 otherwise.
    /// </summary>
    public class MelnerioRulePackRecord
    {
        public long Id { get; set; }
        public string PackId { get; set; } = "";
        public string Version { get; set; } = "";
        public string? IssuedAt { get; set; }
        public DateTime ImportedAt { get; set; }
        public string? ImportedBy { get; set; }
        public int RuleCount { get; set; }
        public string Sha256 { get; set; } = "";
        public string? Note { get; set; }
        /// <summary>
        /// Stored as an int rather than a bool to match the INT and INTEGER columns of the two
        /// dialects.
        /// </summary>
        public int IsCurrent { get; set; }
    }
}
