/*
 * Reads and writes the on/off flag for a named service in the RunServices table. Each call opens
 * its own connection from a provider built from Utility's database settings. SetEnabled first
 * reads the previous value through GetEnabled, then updates the row, inserts one when no row
 * matched, and finally records the old and new values with ActionLogger.
 */
using System;
using Dapper;
using EvnoRio.DataAccess;

namespace EvnoRio.Repositories
{
    public class RunServicesRepository
    {
        private readonly IDatabaseProvider _dbProvider;

        public RunServicesRepository()
        {
            _dbProvider = DatabaseFactory.CreateDatabaseProvider(Utility.DatabaseType, Utility.ConnectionString);
        }

        public void SetEnabled(string serviceName, bool enabled)
        {
            // 先讀舊值
            bool? oldVal = null;
            // A failed read is swallowed so the write still goes ahead; the logged old value is
            // then an empty string.
            try { oldVal = GetEnabled(serviceName); } catch { }

            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                var updated = connection.Execute(
                    "UPDATE RunServices SET isEnabled = @Enabled WHERE ServiceName = @ServiceName",
                    new { ServiceName = serviceName, Enabled = enabled ? 1 : 0 });

                // Zero affected rows means no row exists for this name, so one is inserted with
                // the same 1/0 value.
                if (updated == 0)
                {
                    connection.Execute(
                        "INSERT INTO RunServices (ServiceName, isEnabled) VALUES (@ServiceName, @Enabled)",
                        new { ServiceName = serviceName, Enabled = enabled ? 1 : 0 });
                }

                ActionLogger.WriteConfigChange(
                    $"RunServices.{serviceName}",
                    oldVal?.ToString() ?? "",
                    enabled.ToString());
            }
        }

        public bool GetEnabled(string serviceName)
        {
            using (var connection = _dbProvider.GetConnection())
            {
                connection.Open();
                var enabled = connection.QueryFirstOrDefault<bool?>(
                    "SELECT isEnabled FROM RunServices WHERE ServiceName = @ServiceName",
                    new { ServiceName = serviceName });

                // A missing row and a NULL isEnabled both come back as a null bool? and read as
                // false.
                return enabled.HasValue && Convert.ToBoolean(enabled);
            }
        }
    }
}
