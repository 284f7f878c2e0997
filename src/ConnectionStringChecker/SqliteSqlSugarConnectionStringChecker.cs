/*
 * Checks a SQLite connection string by opening and closing a connection with it. Unlike the other
 * checks, this one does not parse or rewrite the string first. Success sets Connected true and
 * DbType.Sqlite; any exception gives Connected false.
 */
using Microsoft.Data.Sqlite;
using SqlSugar;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Dalrafen.Abp.SqlSugarCore.ConnectionStringChecker
{
    [Dependency]
    public class SqliteSqlSugarConnectionStringChecker : ISqlSugarConnectionStringChecker
    {
        public virtual async Task<SqlSugarConnectionStringCheckResult> CheckAsync(string connectionString)
        {
            var result = new SqlSugarConnectionStringCheckResult();
            try
            {
                // With Microsoft.Data.Sqlite's default open mode, opening a path that does not
                // exist creates the file. A missing file alone therefore does not make this check
                // fail.
                using (var conn = new SqliteConnection(connectionString))
                {
                    try
                    {
                        await conn.OpenAsync();
                        result.Connected = true;
                        result.DbType = DbType.Sqlite;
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
