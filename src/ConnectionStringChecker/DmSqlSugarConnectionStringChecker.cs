/*
 * Checks whether a DM database can be reached with the given connection string. The string is
 * parsed by DmConnectionStringBuilder, rebuilt without changes, then used to open and close a
 * connection. On success the result has Connected true and DbType.Dm. Any exception turns into
 * Connected false, with DbType left at the enum default.
 */
using Dm;
using SqlSugar;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Dalrafen.Abp.SqlSugarCore.ConnectionStringChecker
{
    [Dependency]
    public class DmSqlSugarConnectionStringChecker : ISqlSugarConnectionStringChecker
    {
        public virtual async Task<SqlSugarConnectionStringCheckResult> CheckAsync(string connectionString)
        {
            var result = new SqlSugarConnectionStringCheckResult();
            try
            {
                var connString = new DmConnectionStringBuilder(connectionString);
                using (var conn = new DmConnection(connString.ConnectionString))
                {
                    try
                    {
                        await conn.OpenAsync();
                        result.Connected = true;
                        result.DbType = DbType.Dm;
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
                // No exception leaves this method, so callers only see the flag and cannot tell a
                // bad string from a server that did not answer.
                result.Connected = false;
                return result;
            }
        }
    }
}
