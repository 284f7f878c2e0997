/*
 * Checks that a PostgreSQL server accepts the given host and credentials. It connects to the
 * postgres maintenance database with a one-second timeout, then closes the connection. Success
 * sets DbType.PostgreSQL and Connected true; any exception gives Connected false.
 */
using Npgsql;
using SqlSugar;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Dalrafen.Abp.SqlSugarCore.ConnectionStringChecker
{
    [Dependency]
    public class NpgsqlSqlSugarConnectionStringChecker : ISqlSugarConnectionStringChecker
    {
        public virtual async Task<SqlSugarConnectionStringCheckResult> CheckAsync(string connectionString)
        {
            var result = new SqlSugarConnectionStringCheckResult();
            try
            {
                var connString = new NpgsqlConnectionStringBuilder(connectionString);
                // Using the postgres database instead of the configured one lets the check pass
                // even if the target database does not exist yet.
                connString.Database = "postgres";
                // A one-second connect timeout makes an unreachable host fail quickly instead of
                // waiting for the default timeout.
                connString.Timeout = 1;
                using (var conn = new NpgsqlConnection(connString.ConnectionString))
                {
                    try
                    {
                        await conn.OpenAsync();
                        result.DbType = DbType.PostgreSQL;
                        result.Connected = true;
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
