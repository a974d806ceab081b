/*
 * Manages FolderTable, the list of protected folders, and removes the file hashes and exclusions
 * tied to a folder when that folder is deleted. Each call opens a fresh connection from the
 * provider and disposes it when done. HashBuilder reads the list through GetAllProtectFolders and
 * writes each folder's structure hash back through UpdateFolderHash. FolderTable is the row model;
 * GetAllProtectFolders fills only its Folder and Path.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using EvnoRio.DataAccess;

namespace ZoneEye.Module.Repositories
{
    /// <summary>
    /// 存取 FolderTable 的倉儲類別（Repository Pattern）
    /// 適用於多資料庫支援（MSSQL, SQLite 等）
    /// </summary>
    public class FolderRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        private readonly string _databaseType; // 用來判斷資料庫類型，例如 "MSSQL", "SQLite"

        public FolderRepository(IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        /// <summary>
        /// 取得資料庫中所有保護資料夾清單
        /// </summary>
        public IEnumerable<FolderTable> GetAllFolders()
        {
            using (IDbConnection connection = _dbProvider.GetConnection())
            {
                string query = "SELECT * FROM FolderTable ORDER BY CreateDate DESC";
                return connection.Query<FolderTable>(query);
            }
        }

        /// <summary>
        /// 新增一筆資料夾保護紀錄
        /// </summary>
        public void InsertFolder(string folderName, string path)
        {
            using (IDbConnection connection = _dbProvider.GetConnection())
            {
                // Both branches use the same INSERT ... SELECT ... WHERE NOT EXISTS statement. The
                // check is on Path alone, so a second call with the same path but a different
                // folder name inserts nothing.
                string query = _databaseType == "MSSQL"
                    ? @"INSERT INTO FolderTable(Folder, Path, CreateDate, LastCheckDate)
                    SELECT @Folder, @Path, @CreateDate, @LastCheckDate
                    WHERE NOT EXISTS (SELECT 1 FROM FolderTable WHERE Path = @Path2);"
                    : @"INSERT INTO FolderTable(Folder, Path, CreateDate, LastCheckDate)
                    SELECT @Folder, @Path, @CreateDate, @LastCheckDate
                    WHERE NOT EXISTS (SELECT 1 FROM FolderTable WHERE Path = @Path2);";

                // Path2 carries the same value as Path for the NOT EXISTS check. Both dates are
                // stored as local time in "yyyy-MM-dd HH:mm:ss" text.
                connection.Execute(query, new
                {
                    Folder = folderName,
                    Path = path,
                    Path2 = path,
                    CreateDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    LastCheckDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
        }

        /// <summary>
        /// 刪除特定保護資料夾（依 Folder 與 Path）
        /// </summary>
        public void DeleteFolder(string folder, string path)
        {
            using (IDbConnection connection = _dbProvider.GetConnection())
            {
                // Three statements run in one Execute with no transaction: the folder row, then
                // the FileTable and ExCludePath rows whose FilePath is the folder itself or lies
                // under it. For path "C:\Data\" the trim gives "C:\Data", so on Windows Path1 is
                // "C:\Data\%", which matches "C:\Data\sub\a.txt" but not "C:\Data2\a.txt".
                string query = @"
                DELETE FROM FolderTable WHERE Folder = @Folder AND Path = @Path0;
                DELETE FROM FileTable WHERE Folder = @Folder AND (FilePath = @Path0 OR FilePath LIKE @Path1);
                DELETE FROM ExCludePath WHERE Folder = @Folder AND (FilePath = @Path0 OR FilePath LIKE @Path1);";  // Path + 分隔符號 + "%" 代表位於 Path 底下的所有子目錄或檔案路徑

                // Path1 = path + separator + "%" clears fingerprints and exclusions for everything
                // under the folder only.
                connection.Execute(query, new { Folder = folder, Path0 = path, Path1 = path.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar + "%" });
            }
        }
        /// <summary>
        /// 更新資料夾的 Hash 資訊
        /// </summary>
        public void UpdateFolderHash(DynamicParameters param)
        {
            using (IDbConnection connection = _dbProvider.GetConnection())
            {
                connection.Open();
                // The parameters must be named Hash, LastCheckDate, Folder and path. The row is
                // matched on both Folder and path, so a mismatch in either updates nothing.
                var query = _databaseType == "MSSQL"
                            ? "UPDATE FolderTable SET Hash = @Hash, LastCheckDate = @LastCheckDate WHERE Folder = @Folder AND path = @path"
                            : "UPDATE FolderTable SET Hash = @Hash, LastCheckDate = @LastCheckDate  WHERE Folder = @Folder AND path = @path";

                connection.Execute(query, param);
            }
        }
        /// <summary>
        /// 取得所有受保護資料夾資訊
        /// </summary>
        public List<FolderTable> GetAllProtectFolders()
        {
            using (IDbConnection connection = _dbProvider.GetConnection())
            {
                // Only Folder and Path are selected, so Id is 0 and both dates are
                // DateTime.MinValue in the returned objects; ToList reads every row before the
                // connection is disposed.
                string query = "SELECT Folder, Path FROM FolderTable ORDER BY CreateDate DESC";
                return connection.Query<FolderTable>(query).ToList();
            }
        }
    }
    /// <summary>
    /// 傳遞受保護資料夾資訊的資料結構
    /// </summary>
    public class ProtectFolderInfo
    {
        public string? Folder { get; set; }
        public string? Path { get; set; }
    }
    /// <summary>
    /// 對應到 FolderTable 資料表的資料模型
    /// </summary>
    public class FolderTable
    {
        public int Id { get; set; }
        public string? Folder { get; set; }
        public string? Path { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime LastCheckDate { get; set; }
    }
}
