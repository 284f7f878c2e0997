/*
 * Checks whether an Oracle database can be reached with the given connection string, using a
 * one-second connection timeout. The string keeps its own data source. The method opens one
 * connection and closes it again. Success sets DbType.Oracle and Connected true; any exception,
 * including a parse failure, gives Connected false.
 */
using Oracle.ManagedDataAccess.Client;
using SqlSugar;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Dalrafen.Abp.SqlSugarCore.ConnectionStringChecker
{
    [Dependency]
    public class OracleSqlSugarConnectionStringChecker : ISqlSugarConnectionStringChecker
    {
        public virtual async Task<SqlSugarConnectionStringCheckResult> CheckAsync(string connectionString)
        {
            var result = new SqlSugarConnectionStringCheckResult();
            try
            {
                var connString = new OracleConnectionStringBuilder(connectionString);
                // Connection timeout is in seconds, so an unreachable data source fails after
                // about one second instead of hanging the check.
                connString.ConnectionTimeout = 1;
                using (var conn = new OracleConnection(connString.ConnectionString))
                {
                    try
                    {
                        await conn.OpenAsync();
                        result.DbType = DbType.Oracle;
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
