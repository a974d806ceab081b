/*
 * Reads and writes the file-fingerprint tables through Dapper: exclusion rules, per-file hash rows
 * in FileTable, and a per-folder count of the fingerprints under each protected folder. Each
 * method gets a new connection from the provider and disposes it before returning. The SQL for
 * each call is picked by the database type given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;

namespace ZoneEye.Module.Repositories
{
    public class FileHashGenRepository
    {
        private readonly EvnoRio.DataAccess.IDatabaseProvider _dbProvider;
        private readonly string _databaseType;

        public FileHashGenRepository(EvnoRio.DataAccess.IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        public IEnumerable<ExCludePath> GetAllExCludePaths()
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                // The statement is the same for either database type. Dapper buffers the rows by
                // default, so they are read before the using block closes the connection.
                string strSQL = _databaseType == "MSSQL" ? "SELECT * FROM ExCludePath" : "SELECT * FROM ExCludePath";
                return db.Query<ExCludePath>(strSQL);
            }
        }

        public void FileTableDelete(DynamicParameters param)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                db.Open();
                // The caller's @Path is used as a LIKE pattern, so any % wildcard it carries
                // decides which rows under @Folder are removed.
                string strSQL = _databaseType == "MSSQL" ? "DELETE FROM FileTable WHERE Folder = @Folder AND FilePath LIKE @Path" : "DELETE FROM FileTable WHERE Folder = @Folder AND FilePath LIKE @Path";
                db.Execute(strSQL, param);
            }
        }

        public void FileTableAdd(DynamicParameters param)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                db.Open();
                // The caller must supply all five parameters. No check for an existing row is made
                // here, so repeated calls add repeated rows.
                string strSQL = _databaseType == "MSSQL" ? "INSERT INTO FileTable(Folder,FilePath,FileName,Hash,CreateDate) values(@Folder,@FilePath,@FileName,@Hash,@CreateDate)" : "INSERT INTO FileTable(Folder,FilePath,FileName,Hash,CreateDate) values(@Folder,@FilePath,@FileName,@Hash,@CreateDate)";
                db.Execute(strSQL, param);
            }
        }

        public IEnumerable<FileTable> GetAllFileTables()
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                // For each FolderTable row, this counts the FileTable rows of the same Folder
                // whose FilePath starts with that folder's path. A zero count becomes the text
                // '0(無防護)', which is why HashFileCount is a string. Only the concatenation
                // operator differs between the branches: + for MSSQL and || otherwise.
                string strSQL = _databaseType == "MSSQL" ? "SELECT *,(SELECT CASE COUNT(Folder) WHEN 0 THEN '0(無防護)' ELSE CAST(COUNT(Folder) AS VARCHAR) END FROM FileTable WHERE FileTable.Folder = FolderTable.Folder AND FileTable.FilePath LIKE FolderTable.path + '%') as HashFileCount FROM FolderTable ORDER BY CreateDate DESC" : "SELECT *,(SELECT CASE COUNT(Folder) WHEN 0 THEN '0(無防護)' ELSE CAST(COUNT(Folder) AS VARCHAR) END FROM FileTable WHERE FileTable.Folder = FolderTable.Folder AND FileTable.FilePath LIKE FolderTable.path || '%') as HashFileCount FROM FolderTable ORDER BY CreateDate DESC";
                return db.Query<FileTable>(strSQL);
            }
        }

        public class ExCludePath
        {
            public string FilePath { get; set; }
            public string Folder { get; set; } 
            public int ItemType { get; set; }
        }
        public class FileTable
        {
            public string Path { get; set; }
            public string HashFileCount { get; set; }
            public DateTime CreateDate { get; set; }
            public DateTime LastCheckDate { get; set; }
            public string Folder { get; set; }
        }
    }
}
