/*
 * Checks that a MySQL server accepts the given connection string's host and credentials. It
 * reconnects to the mysql system schema instead of the configured database, opens and closes one
 * connection, and reports DbType.MySql on success or Connected false on any exception.
 */
using MySqlConnector;
using SqlSugar;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Dalrafen.Abp.SqlSugarCore.ConnectionStringChecker
{
    [Dependency]
    public class MySqlSqlSugarConnectionStringChecker : ISqlSugarConnectionStringChecker
    {
        public virtual async Task<SqlSugarConnectionStringCheckResult> CheckAsync(string connectionString)
        {
            var result = new SqlSugarConnectionStringCheckResult();
            try
            {
                var connString = new MySqlConnectionStringBuilder(connectionString);
                // Replacing the database name means the configured database may be missing, for
                // example before it is created, and the check can still pass.
                connString.Database = "mysql";
                // Limits a pooled connection's lifetime to one second, so this connection is not
                // kept around for reuse long after the check.
                connString.ConnectionLifeTime=1;
                using (var conn = new MySqlConnection(connString.ConnectionString))
                {
                    try
                    {
                        await conn.OpenAsync();
                        result.Connected = true;
                        result.DbType = DbType.MySql;
                    }
                    finally
                    {
                        await conn.CloseAsync();
                        conn.Dispose();
                    }
                }
                return result;
            }
            catch (Exception)
            {
                result.Connected = false;
                return result;
            }
        }
    }
}
