/*
 * Data access for the fingerprint rebuild: it reads exclusion rows, clears and inserts file hash
 * rows in FileTable, and lists protected folders with a count of their hashed files. Each method
 * opens its own connection from the provider and disposes it at the end of the call. The delete
 * and insert methods take DynamicParameters built by the caller, so the names Folder, Path,
 * FilePath, FileName, Hash and CreateDate must match the SQL text. The nested ExCludePath and
 * FileTable classes are the row shapes Dapper maps results to.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using EvnoRio.DataAccess;

namespace ZoneEye.Module.Repositories
{
    public class FileHashGenRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        private readonly string _databaseType; // 用來判斷資料庫類型，例如 "MSSQL", "SQLite"

        public FileHashGenRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        /// <summary>
        /// 取得所有 ExCludePath 資料
        /// </summary>
        public IEnumerable<ExCludePath> GetAllExCludePaths()
        {
            using (IDbConnection connection = _dbProvider.GetConnection())
            {
                var query = _databaseType == "MSSQL"
                            ? "SELECT * FROM ExCludePath"
                            : "SELECT * FROM ExCludePath";

                return connection.Query<ExCludePath>(query);
            }
        }
        /// <summary>
        /// 刪除指定的 FileTable 檔案
        /// </summary>
        public void FileTableDelete(DynamicParameters param)
        {
            using (IDbConnection connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // @Path is a LIKE pattern supplied by the caller; HashBuilder passes the folder
                // path plus a separator and %, so only rows lying under that folder are removed.
                var query = _databaseType == "MSSQL"
                            ? "DELETE FROM FileTable WHERE Folder = @Folder AND FilePath LIKE @Path"
                            : "DELETE FROM FileTable WHERE Folder = @Folder AND FilePath LIKE @Path";

                connection.Execute(query, param);
            }
        }
        /// <summary>
        /// 新增 FileTable 檔案資訊
        /// </summary>
        public void FileTableAdd(DynamicParameters param)
        {
            using (IDbConnection connection = _dbProvider.GetConnection())
            {
                connection.Open();
                var query = _databaseType == "MSSQL"
                            ? "INSERT INTO FileTable(Folder,FilePath,FileName,Hash,CreateDate) values(@Folder,@FilePath,@FileName,@Hash,@CreateDate)"
                            : "INSERT INTO FileTable(Folder,FilePath,FileName,Hash,CreateDate) values(@Folder,@FilePath,@FileName,@Hash,@CreateDate)";

                connection.Execute(query, param);
            }
        }
        /// <summary>
        /// 取得所有 FileTable 資料，並額外計算數位指紋筆數
        /// </summary>
        public IEnumerable<FileTable> GetAllFileTables()
        {
            using (IDbConnection connection = _dbProvider.GetConnection())
            {
                // For each FolderTable row, a correlated subquery counts FileTable rows of the
                // same Folder whose FilePath starts with that folder's path. The count comes back
                // as text, and zero is replaced by a labelled string. The two branches differ only
                // in string concatenation: + on SQL Server, || elsewhere.
                var query = _databaseType == "MSSQL"
                            ? "SELECT *,(SELECT CASE COUNT(Folder) WHEN 0 THEN '0(無防護)' ELSE CAST(COUNT(Folder) AS VARCHAR) END FROM FileTable WHERE FileTable.Folder = FolderTable.Folder AND FileTable.FilePath LIKE FolderTable.path + '%') as HashFileCount FROM FolderTable ORDER BY CreateDate DESC"
                            : "SELECT *,(SELECT CASE COUNT(Folder) WHEN 0 THEN '0(無防護)' ELSE CAST(COUNT(Folder) AS VARCHAR) END FROM FileTable WHERE FileTable.Folder = FolderTable.Folder AND FileTable.FilePath LIKE FolderTable.path || '%') as HashFileCount FROM FolderTable ORDER BY CreateDate DESC";

                // Rows come from FolderTable, not FileTable; Dapper drops columns that have no
                // matching property in the FileTable model.
                return connection.Query<FileTable>(query);
            }
        }
        // 排除檔案或資料夾表模型
        public class ExCludePath
        {
            public string? FilePath { get; set; }
            public string? Folder { get; set; }
            public int ItemType { get; set; }
        }
        /// <summary>
        /// Shaped for the GetAllFileTables result: Path, Folder and both dates come from
        /// FolderTable columns, and HashFileCount comes from the subquery.
        /// </summary>
        public class FileTable
        {
            public string? Path { get; set; }
            public string? HashFileCount { get; set; }
            public DateTime CreateDate { get; set; }
            public DateTime LastCheckDate { get; set; }
            public string? Folder { get; set; }
        }
    }
}
