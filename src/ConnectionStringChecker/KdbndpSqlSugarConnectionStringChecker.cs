/*
 * Checks whether a Kingbase server can be reached with the given connection string, using the
 * Kdbndp provider. The method parses the string, opens a connection, then closes it. Success sets
 * Connected true and DbType.Kdbndp. Any failure is caught and reported as Connected false.
 */
using Kdbndp;
using SqlSugar;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Dalrafen.Abp.SqlSugarCore.ConnectionStringChecker
{
    [Dependency]
    public class KdbndpSqlSugarConnectionStringChecker : ISqlSugarConnectionStringChecker
    {
        public virtual async Task<SqlSugarConnectionStringCheckResult> CheckAsync(string connectionString)
        {
            var result = new SqlSugarConnectionStringCheckResult();
            try
            {
                // Parsing happens inside the outer try, so a string the builder cannot read gives
                // Connected false instead of throwing.
                var connString = new KdbndpConnectionStringBuilder(connectionString);
                using (var conn = new KdbndpConnection(connString.ConnectionString))
                {
                    try
                    {
                        await conn.OpenAsync();
                        result.Connected = true;
                        result.DbType = DbType.Kdbndp;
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
