/*
 * Manages rows of the ExCludePath table, each tying a protected Folder to a FilePath with an
 * ItemType, and writes an audit entry through ActionLogger for each change. Lookups filter by
 * ItemType and Folder and add a FilePath prefix match unless the type is 2. The global-rule
 * methods work on ItemType 2 and the batch insert uses ItemType 1, while the single insert leaves
 * ItemType unset. Methods that check affected rows audit only when a row actually changed; the
 * global insert audits on every call.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;

namespace ZoneEye.Module.Repositories
{
    public class ExcludePathRepository
    {
        private readonly EvnoRio.DataAccess.IDatabaseProvider _dbProvider;
        private readonly string _databaseType;

        public ExcludePathRepository(EvnoRio.DataAccess.IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        public IEnumerable<ExcludePath> GetExcludePaths(int itemType, string folder, string path)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                string sql = "SELECT * FROM ExCludePath WHERE ItemType = @ItemType AND Folder = @Folder";
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("ItemType", itemType);
                parameters.Add("Folder", folder);

                // ItemType 2 rows are returned for the whole folder whatever their path; every
                // other type needs FilePath to start with path, e.g. path D:\Site\img matches
                // D:\Site\img\a.png.
                if (itemType != 2)
                {
                    sql += " AND FilePath LIKE @Path";
                    parameters.Add("Path", path + "%");
                }

                return conn.Query<ExcludePath>(sql, parameters);
            }
        }

        public void InsertExcludePath(string folder, string filePath)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                // Both statements insert only when no row with the same Folder and FilePath
                // exists, of any ItemType, so repeated calls leave one row.
                string sql = _databaseType == "MSSQL"
                    ? "IF NOT EXISTS (SELECT 1 FROM ExCludePath WHERE Folder = @Folder AND FilePath = @FilePath)\r\n                   BEGIN\r\n                       INSERT INTO ExCludePath(Folder, FilePath) VALUES (@Folder, @FilePath)\r\n                   END"
                    : "INSERT INTO ExCludePath(Folder, FilePath)\r\n                   SELECT @Folder, @FilePath\r\n                   WHERE NOT EXISTS (SELECT 1 FROM ExCludePath WHERE Folder = @Folder AND FilePath = @FilePath)";
                int affected = conn.Execute(sql, new { Folder = folder, FilePath = filePath });
                // An insert skipped as a duplicate writes no audit entry.
                if (affected > 0)
                {
                    EvnoRio.ActionLogger.WriteConfigChange("ExcludeFolder", "", filePath, $"新增排除資料夾（保護資料夾={folder}）");
                }
            }
        }

        public void DeleteExcludePath(string folder, string filePath)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                // Matches on Folder and FilePath only, so rows of every ItemType with that pair
                // are removed together.
                string sql = "DELETE FROM ExCludePath WHERE Folder = @Folder AND FilePath = @FilePath";
                int affected = conn.Execute(sql, new { Folder = folder, FilePath = filePath });
                if (affected > 0)
                {
                    EvnoRio.ActionLogger.WriteConfigChange("ExcludePath", filePath, "", $"刪除排除項目（保護資料夾={folder}）");
                }
            }
        }

        public void InsertBatchExcludeFiles(List<string> filePaths, string folder)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                string sql = _databaseType == "MSSQL"
                    ? "INSERT INTO ExCludePath(Folder, FilePath, ItemType) VALUES (@Folder, @FilePath, 1)"
                    : "INSERT INTO ExCludePath(Folder, FilePath, ItemType) VALUES (@Folder, @FilePath, 1)";
                // Each path is inserted on its own, with no duplicate check and no transaction; an
                // exception midway leaves the earlier rows written and skips the audit entry.
                foreach (var filePath in filePaths)
                {
                    conn.Execute(sql, new { Folder = folder, FilePath = filePath });
                }
                if (filePaths.Count > 0)
                {
                    // Lists at most 20 paths joined by "；"; for 25 paths the first 20 are listed,
                    // followed by "…（共 25 個）".
                    var detail = string.Join("；", filePaths.Take(20)) + (filePaths.Count > 20 ? $"…（共 {filePaths.Count} 個）" : "");
                    EvnoRio.ActionLogger.WriteConfigChange("ExcludeFile", "", $"{filePaths.Count} 個檔案", $"批次新增排除檔案（保護資料夾={folder}）：{detail}");
                }
            }
        }

        public void InsertGlobalExcludeFiles(string filePath, string folder)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                string sql = _databaseType == "MSSQL"
                    ? "INSERT INTO ExCludePath(Folder, FilePath, ItemType) VALUES (@Folder, @FilePath, 2)"
                    : "INSERT INTO ExCludePath(Folder, FilePath, ItemType) VALUES (@Folder, @FilePath, 2)";
                // There is no existence check here, so a repeated call adds another ItemType 2 row
                // and another audit entry.
                conn.Execute(sql, new { Folder = folder, FilePath = filePath });
                EvnoRio.ActionLogger.WriteConfigChange("GlobalExcludeFile", "", filePath, $"新增全域排除檔案規則（保護資料夾={folder}）");
            }
        }

        public void DeleteGlobalExcludePath(string folder, string filePath)
        {
            using (IDbConnection conn = _dbProvider.GetConnection())
            {
                // Unlike DeleteExcludePath, this leaves rows of other ItemTypes with the same
                // Folder and FilePath in place.
                string sql = "DELETE FROM ExCludePath WHERE Folder = @Folder AND FilePath = @FilePath AND ItemType = 2";
                int affected = conn.Execute(sql, new { Folder = folder, FilePath = filePath });
                if (affected > 0)
                {
                    EvnoRio.ActionLogger.WriteConfigChange("GlobalExcludeFile", filePath, "", $"刪除全域排除檔案規則（保護資料夾={folder}）");
                }
            }
        }
    }

    /// <summary>
    /// Row shape that Dapper fills from ExCludePath; property names must match the column names.
    /// </summary>
    public class ExcludePath
    {
        public int Id { get; set; }
        public int ItemType { get; set; }
        public string Folder { get; set; }
        public string FilePath { get; set; }
    }
}
