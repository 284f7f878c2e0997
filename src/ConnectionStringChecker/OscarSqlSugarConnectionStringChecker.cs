/*
 * Checks whether an Oscar database can be reached with the given connection string. The string
 * goes through OscarConnectionStringBuilder unchanged, then a connection is opened and closed.
 * Success sets Connected true and DbType.Oscar, and any exception is caught and reported as
 * Connected false.
 */
using System.Data.OscarClient;
using SqlSugar;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Dalrafen.Abp.SqlSugarCore.ConnectionStringChecker
{
    [Dependency]
    public class OscarSqlSugarConnectionStringChecker : ISqlSugarConnectionStringChecker
    {
        public virtual async Task<SqlSugarConnectionStringCheckResult> CheckAsync(string connectionString)
        {
            var result = new SqlSugarConnectionStringCheckResult();
            try
            {
                var connString = new OscarConnectionStringBuilder(connectionString);
                using (var conn = new OscarConnection(connString.ConnectionString))
                {
                    try
                    {
                        // No timeout is set here, so a host that does not answer can hold the
                        // check for the provider's default connect time.
                        await conn.OpenAsync();
                        result.Connected = true;
                        result.DbType = DbType.Oscar;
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
