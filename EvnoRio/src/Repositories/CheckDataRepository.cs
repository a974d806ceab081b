/*
 * Reads the Subject, Label and FireLine columns of every DiskTable row into a new list of
 * CheckData.DiskInfo on each call.
 */
using Dapper;
using System.Collections.Generic;
using EvnoRio.DataAccess;

namespace EvnoRio.Repositories
{
    public class CheckDataRepository : ICheckDataRepository
    {
        private readonly IDatabaseProvider _dbProvider;
        public CheckDataRepository(IDatabaseProvider dbProvider)
        {
            _dbProvider = dbProvider;
        }

        /// <summary>
        /// Chains to the injected constructor with a provider built from the Utility database type
        /// and connection string.
        /// </summary>
        public CheckDataRepository() : this(DatabaseFactory.CreateDatabaseProvider(Utility.DatabaseType, Utility.ConnectionString)) { }

        public List<CheckData.DiskInfo> GetDiskInfos()
        {
            using var conn = _dbProvider.GetConnection();
            string query = "SELECT Subject, Label, FireLine FROM DiskTable";
            return conn.Query<CheckData.DiskInfo>(query).AsList();
        }
    }
}
