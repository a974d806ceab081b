/*
 * Manages the list of protected folders in FolderTable and removes the fingerprint and exclusion
 * rows tied to each folder. Adding and deleting write a configuration-change log entry only when
 * the database reports changed rows, so a repeated or no-op call leaves no log. Each method takes
 * its own connection from the provider and disposes it at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;

namespace ZoneEye.Module.Repositories
{
    public class FolderRepository
    {
        private readonly EvnoRio.DataAccess.IDatabaseProvider _dbProvider;
        private readonly string _databaseType;

        public FolderRepository(EvnoRio.DataAccess.IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        public IEnumerable<FolderTable> GetAllFolders()
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                string strSQL = "SELECT * FROM FolderTable ORDER BY CreateDate DESC";

                return db.Query<FolderTable>(strSQL);
            }
        }

        public void InsertFolder(string folderName, string path)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                // The row is inserted only when no existing row has the same Path, so adding a
                // path that is already protected changes nothing. Both branches hold the same
                // statement.
                var sql = _databaseType == "MSSQL" ? @"INSERT INTO FolderTable(Folder, Path, CreateDate, LastCheckDate)
                    SELECT @Folder, @Path, @CreateDate, @LastCheckDate
                    WHERE NOT EXISTS (SELECT 1 FROM FolderTable WHERE Path = @Path2);" :
                          @"INSERT INTO FolderTable(Folder, Path, CreateDate, LastCheckDate)
                    SELECT @Folder, @Path, @CreateDate, @LastCheckDate
                    WHERE NOT EXISTS (SELECT 1 FROM FolderTable WHERE Path = @Path2);";

                // Path2 carries the same value as Path for the NOT EXISTS check. Both dates are
                // stored as local-time text in the form yyyy-MM-dd HH:mm:ss.
                var parameters = new
                {
                    Folder = folderName,
                    Path = path,
                    Path2 = path,
                    CreateDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    LastCheckDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };

                int folderInserted = db.Execute(sql, parameters);
                // A count of zero means the path was already present, and nothing is logged.
                if (folderInserted > 0)
                {
                    EvnoRio.ActionLogger.WriteConfigChange("ProtectPath", "", path,
                        $"新增保護資料夾（名稱={folderName}）");
                }
            }
        }

        public void DeleteFolder(string folder, string path)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                // All three deletes run as one batch: the folder row is matched exactly, while
                // fingerprints and exclusions are matched as the folder itself or anything under it (Path1).
                var sql = @"
                DELETE FROM FolderTable WHERE Folder = @Folder AND Path = @Path0;
                DELETE FROM FileTable WHERE Folder = @Folder AND (FilePath = @Path0 OR FilePath LIKE @Path1);
                DELETE FROM ExCludePath WHERE Folder = @Folder AND (FilePath = @Path0 OR FilePath LIKE @Path1);";

                // Path1 trims any trailing slash, then appends the separator and %. On Windows,
                // C:\Data\ becomes C:\Data\%, which matches C:\Data\a.txt but not C:\DataX\b.txt.
                // Path0 keeps the path as given, so the folder row matches only its exact stored
                // text.
                var parameters = new
                {
                    Folder = folder,
                    Path0 = path,
                    Path1 = path.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar + "%"
                };

                int affected = db.Execute(sql, parameters);
                // The affected count covers every row the batch reports. A folder whose own row is
                // already gone but whose fingerprints remain still produces one log entry.
                if (affected > 0)
                {
                    EvnoRio.ActionLogger.WriteConfigChange("ProtectPath", path, "",
                        $"刪除保護資料夾（名稱={folder}，連同其指紋與排除規則共 {affected} 筆）");
                }
            }
        }

        public void UpdateFolderHash(DynamicParameters param)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                db.Open();
                // The parameters must supply @Hash, @LastCheckDate, @Folder and @path. The row is
                // found by folder name and path together.
                string strSQL = _databaseType == "MSSQL" ? "UPDATE FolderTable SET Hash = @Hash, LastCheckDate = @LastCheckDate WHERE Folder = @Folder AND path = @path" : "UPDATE FolderTable SET Hash = @Hash, LastCheckDate = @LastCheckDate  WHERE Folder = @Folder AND path = @path";
                db.Execute(strSQL, param);
            }

        }

        /// <summary>Folder and Path of every protected folder (the other FolderTable properties stay at their defaults).</summary>
        public List<FolderTable> GetAllProtectFolders()
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                return db.Query<FolderTable>("SELECT Folder, Path FROM FolderTable ORDER BY CreateDate DESC").ToList();
            }
        }
    }

    public class FolderTable
    {
        public int Id { get; set; }
        public string Folder { get; set; }
        public string Path { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime LastCheckDate { get; set; }
    }
}
