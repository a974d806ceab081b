/*
 * Reads and saves the license fields held in the Setting table. Each call uses its own connection,
 * which is disposed when the call ends.
 */
using System.Data;
using Dapper;

namespace ZoneEye.Module.Repositories
{
    public class RegFormRepository
    {
        private readonly EvnoRio.DataAccess.IDatabaseProvider _dbProvider;
        private readonly string _databaseType;

        public RegFormRepository(EvnoRio.DataAccess.IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        public string Timer()
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                string strSQL = _databaseType == "MSSQL" ? "SELECT License FROM Setting" : "SELECT License FROM Setting";
                // Returns License from the first row, or null when Setting has no rows.
                return db.QueryFirstOrDefault<string>(strSQL);
            }
        }

        public void AuthorizeSave(DynamicParameters param)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                db.Open();
                // With no WHERE clause, every Setting row receives the same License, ActCode and
                // ProductSN from the caller's parameters.
                string strSQL = _databaseType == "MSSQL" ? "UPDATE Setting SET License=@License,ActCode=@ActCode,ProductSN=@ProductSN" : "UPDATE Setting SET License=@License,ActCode=@ActCode,ProductSN=@ProductSN";
                db.Execute(strSQL, param);
            }

        }
    }
}
