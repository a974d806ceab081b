using System.Data;
using Microsoft.Data.SqlClient;

namespace EvnoRio.DataAccess
{
    /// <summary>
    /// Microsoft SQL Server 數據庫提供者實作，負責提供 SQL Server 連線實例。
    /// </summary>
    public class MSSQLProvider : IDatabaseProvider
    {
        private readonly string _connectionString;

        /// <summary>
        /// 初始化 MSSQLProvider。
        /// </summary>
        /// <param name="connectionString">SQL Server 的完整連線字串。</param>
        public MSSQLProvider(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// 建立並返回 SQL Server 專屬連線實例。
        /// </summary>
        /// <returns>實作 IDbConnection 的 SQL Server 連線實體。</returns>
        public IDbConnection GetConnection()
        {
            // A new, unopened connection is created on every call; the caller opens and disposes
            // it.
            return new SqlConnection(_connectionString);
        }
    }
}
