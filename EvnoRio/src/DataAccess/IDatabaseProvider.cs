using System.Data;

namespace EvnoRio.DataAccess
{
    /// <summary>
    /// 資料庫提供者介面，負責提供資料庫連線實例。
    /// </summary>
    public interface IDatabaseProvider
    {
        /// <summary>
        /// 建立並回傳資料庫連線實例。
        /// </summary>
        IDbConnection GetConnection();
    }
}
