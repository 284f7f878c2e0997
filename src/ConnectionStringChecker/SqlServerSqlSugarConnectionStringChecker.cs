/*
 * Checks that a SQL Server instance accepts the given server address and credentials. It rewrites
 * the string to use the master database with a one-second connect timeout, then opens and closes
 * one connection. Success sets Connected true and DbType.SqlServer; any exception, from parsing or
 * connecting, becomes Connected false.
 */
using Microsoft.Data.SqlClient;
using SqlSugar;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Dalrafen.Abp.SqlSugarCore.ConnectionStringChecker
{
    [Dependency]
    public class SqlServerSqlSugarConnectionStringChecker : ISqlSugarConnectionStringChecker
    {
        /// <summary>
        /// 检查连接字符串是否可用， 通过DbType，以便后续自动设置 SqlSugar.ConnectionConfig.DbType；并可以用来创建数据库
        /// </summary>
        /// <returns>
        /// DbType：可以用于设置自动设置 SqlSugar.ConnectionConfig.DbType
        /// Connected：检查结果是否可以用于创建数据库连接
        /// </returns>
        public virtual async Task<SqlSugarConnectionStringCheckResult> CheckAsync(string connectionString)
        {
            var result = new SqlSugarConnectionStringCheckResult();
            try
            {
                var connString = new SqlConnectionStringBuilder(connectionString);
                // ConnectTimeout is in seconds, so an unreachable server fails after about one
                // second.
                connString.ConnectTimeout = 1;
                // Switching to master means only the server and login are tested, so a database
                // that has not been created yet does not cause the check to fail.
                connString.InitialCatalog = "master";
                using (var conn = new SqlConnection(connString.ConnectionString))
                {
                    try
                    {
                        await conn.OpenAsync();
                        result.Connected = true;
                        result.DbType = DbType.SqlServer;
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
