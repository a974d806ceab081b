/*
 * Loads scan data with one batched query of three SELECTs read through a single data reader. The
 * folder rows and file rows become DataTables, and the exclude-path rows become a list of
 * ScanData.ExFilePath. The provider and database type are either injected or built from Utility's
 * settings.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using EvnoRio.DataAccess;

namespace EvnoRio.Repositories
{
    public class ScanDataRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        private readonly string _databaseType;

        public ScanDataRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        public ScanDataRepository()
        {
            _databaseType = Utility.DatabaseType;
            var connectionString = Utility.ConnectionString;
            _dbProvider = DatabaseFactory.CreateDatabaseProvider(_databaseType, connectionString);
        }

        public (DataTable, DataTable, List<ScanData.ExFilePath>) GetScanData()
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                string sql = @"
                        SELECT * FROM FolderTable;
                        SELECT * FROM FileTable;
                        SELECT * FROM ExCludePath;";

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (var reader = command.ExecuteReader())
                    {
                        var folderTable = new DataTable();
                        // DataTable.Load consumes the current result set and moves the reader to
                        // the next one, so these loads and the loop below must keep the order of
                        // the SELECTs.
                        folderTable.Load(reader);

                        var fileTable = new DataTable();
                        fileTable.Load(reader);

                        var excludePaths = new List<ScanData.ExFilePath>();
                        // After the two Loads the reader sits on the third result set, the
                        // ExCludePath rows, so Read walks only those rows.
                        while (reader.Read())
                        {
                            // A DBNull FilePath becomes an empty string through DBNull's ToString,
                            // while a DBNull ItemType makes Convert.ToInt32 throw.
                            excludePaths.Add(new ScanData.ExFilePath
                            {
                                Path = reader["FilePath"]?.ToString(),
                                Type = Convert.ToInt32(reader["ItemType"])
                            });
                        }

                        return (folderTable, fileTable, excludePaths);
                    }
                }
            }
        }
    }


}
