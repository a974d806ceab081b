/*
 * Reads and writes rows of the ExCludePath table through Dapper, opening a new connection from the
 * injected provider in each method and disposing it when the call ends. The databaseType string
 * chooses an IF NOT EXISTS block when it equals "MSSQL" and a plain INSERT ... SELECT ... WHERE
 * NOT EXISTS form otherwise. ItemType separates per-folder entries (1) from global entries (2),
 * and the query and delete methods filter on it differently. ExcludePath is the row model that
 * Dapper fills by column name.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using EvnoRio.DataAccess;

namespace ZoneEye.Module.Repositories
{
    public class ExcludePathRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        /// <summary>
        /// Compared case-sensitively against "MSSQL"; any other value, including null, selects the
        /// non-SQL Server branch.
        /// </summary>
        private readonly string _databaseType; // 用來判斷資料庫類型，如 "MSSQL" / "SQLite" 等

        public ExcludePathRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        /// <summary>
        /// 取得符合條件的排除路徑清單
        /// </summary>
        public IEnumerable<ExcludePath> GetExcludePaths(int itemType, string folder, string path)
        {
            using (IDbConnection connection = _dbProvider.GetConnection())
            {
                string query = "SELECT * FROM ExCludePath WHERE ItemType = @ItemType AND Folder = @Folder";
                var parameters = new DynamicParameters();
                parameters.Add("ItemType", itemType);
                parameters.Add("Folder", folder);

                // For ItemType 2 the path argument is ignored. Otherwise FilePath must start with
                // path, so "C:\Data" becomes the pattern "C:\Data%" and matches "C:\Data\a.txt";
                // the match is on characters, not on path segments.
                if (itemType != 2)
                {
                    query += " AND FilePath LIKE @Path";
                    parameters.Add("Path", path + "%");
                }

                // Dapper buffers Query results by default, so the rows are read before the using
                // block disposes the connection.
                return connection.Query<ExcludePath>(query, parameters);
            }
        }

        /// <summary>
        /// 加入一筆排除路徑
        /// </summary>
        public void InsertExcludePath(string folder, string filePath)
        {
            using (IDbConnection connection = _dbProvider.GetConnection())
            {
                // 根據資料庫類型切換語法
                string query = _databaseType == "MSSQL"
                    ? @"IF NOT EXISTS (SELECT 1 FROM ExCludePath WHERE Folder = @Folder AND FilePath = @FilePath)
                   BEGIN
                       INSERT INTO ExCludePath(Folder, FilePath) VALUES (@Folder, @FilePath)
                   END"
                    : @"INSERT INTO ExCludePath(Folder, FilePath)
                   SELECT @Folder, @FilePath
                   WHERE NOT EXISTS (SELECT 1 FROM ExCludePath WHERE Folder = @Folder AND FilePath = @FilePath)";

                // Both forms insert only when no row has the same Folder and FilePath, so a second
                // call leaves one row. ItemType is not in the column list, so it takes whatever
                // the table gives it.
                connection.Execute(query, new
                {
                    Folder = folder,
                    FilePath = filePath
                });
            }
        }

        /// <summary>
        /// 刪除一筆排除路徑
        /// </summary>
        public void DeleteExcludePath(string folder, string filePath)
        {
            using (IDbConnection connection = _dbProvider.GetConnection())
            {
                // Removes matching rows of any ItemType; DeleteGlobalExcludePath restricts the
                // delete to ItemType 2.
                string query = @"DELETE FROM ExCludePath WHERE Folder = @Folder AND FilePath = @FilePath";

                connection.Execute(query, new
                {
                    Folder = folder,
                    FilePath = filePath
                });
            }
        }

        /// <summary>
        /// 批次新增排除檔案 (ItemType = 1)
        /// </summary>
        public void InsertBatchExcludeFiles(List<string> filePaths, string folder)
        {
            using (var connection = _dbProvider.GetConnection())
            {
                string query = _databaseType == "MSSQL"
                    ? "INSERT INTO ExCludePath(Folder, FilePath, ItemType) VALUES (@Folder, @FilePath, 1)"
                    : "INSERT INTO ExCludePath(Folder, FilePath, ItemType) VALUES (@Folder, @FilePath, 1)";

                // Each path runs as its own Execute on the same connection object with no
                // transaction and no duplicate check, so an error part way through keeps the rows
                // already inserted; an empty list runs nothing.
                foreach (var filePath in filePaths)
                {
                    connection.Execute(query, new { Folder = folder, FilePath = filePath });
                }
            }
        }

        /// <summary>
        /// 新增全域排除檔案 (ItemType = 2)
        /// </summary>
        public void InsertGlobalExcludeFiles(string filePath, string folder)
        {
            using (var connection = _dbProvider.GetConnection())
            {
                string query = _databaseType == "MSSQL"
                    ? "INSERT INTO ExCludePath(Folder, FilePath, ItemType) VALUES (@Folder, @FilePath, 2)"
                    : "INSERT INTO ExCludePath(Folder, FilePath, ItemType) VALUES (@Folder, @FilePath, 2)";

                // No duplicate check is made, so repeated calls with the same folder and path add
                // repeated global rows.
                connection.Execute(query, new { Folder = folder, FilePath = filePath });
            }
        }

        /// <summary>
        /// 刪除全域排除 (ItemType = 2)
        /// </summary>
        public void DeleteGlobalExcludePath(string folder, string filePath)
        {
            using (var connection = _dbProvider.GetConnection())
            {
                // The ItemType = 2 filter leaves per-folder exclusions with the same Folder and
                // FilePath in place.
                string query = @"DELETE FROM ExCludePath WHERE Folder = @Folder AND FilePath = @FilePath AND ItemType = 2";
                connection.Execute(query, new { Folder = folder, FilePath = filePath });
            }
        }
    }
}
namespace ZoneEye.Module.Repositories
{
    public class ExcludePath
    {
        public int Id { get; set; }           // 對應到 Id
        public int ItemType { get; set; }     // 對應到 ItemType (1=指定資料夾 2=全域)
        public string? Folder { get; set; }   // 對應到 Folder
        public string? FilePath { get; set; } // 對應到 FilePath
    }
}
