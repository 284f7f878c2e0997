/*
 * Tries each registered connection-string checker in registration order and returns the first
 * result that reports a connection.
 */
using System.Threading.Tasks;
using Dalrafen.Abp.SqlSugarCore.ConnectionStringChecker;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;

namespace Dalrafen.Abp.SqlSugarCore;
public static class SqlSugarConnectionStringCheckerHelper
{
    public static async Task<SqlSugarConnectionStringCheckResult> CheckAsync(IServiceProvider serviceProvider,
        string connectionString)
    {
        if (!string.IsNullOrWhiteSpace(connectionString))
        {
            var checkers = serviceProvider.GetServices<ISqlSugarConnectionStringChecker>();
            if (checkers != null)
            {
                foreach (var checker in checkers)
                {
                    // Checkers are awaited one at a time, so an earlier success stops the later
                    // checkers from running.
                    var currResult = await checker.CheckAsync(connectionString);
                    if (currResult.Connected)
                    {
                        return currResult;
                    }
                }
            }
        }

        // A blank string, no checkers or no successful checker all give an unconnected result
        // typed as Custom.
        return new SqlSugarConnectionStringCheckResult { Connected = false, DbType = DbType.Custom };
    }

}
