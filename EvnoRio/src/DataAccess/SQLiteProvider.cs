using System.Data;
using Microsoft.Data.Sqlite;

namespace EvnoRio.DataAccess
{
    /// <summary>
    /// SQLite 資料庫實作供應器，實現 IDatabaseProvider 並負責提供 SQLite 連線實例。
    /// </summary>
    public class SQLiteProvider : IDatabaseProvider
    {
        private readonly string _connectionString;

        /// <summary>
        /// 初始化 SQLiteProvider。
        /// </summary>
        /// <param name="connectionString">連線字串。</param>
        public SQLiteProvider(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// 建立并回傳 SQLite 專屬的資料庫連線實例。
        /// </summary>
        /// <returns>實作 IDbConnection 的 SQLiteConnection 物件。</returns>
        public IDbConnection GetConnection()
        {
            // A new, unopened connection is created on every call; the caller owns and disposes
            // it.
            return new SqliteConnection(_connectionString);
        }
    }
}
