/*
 * Contract for checking one connection string against one database provider, registered as an ABP
 * singleton.
 */
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Dalrafen.Abp.SqlSugarCore.ConnectionStringChecker
{
    public interface ISqlSugarConnectionStringChecker : ISingletonDependency
    {
        Task<SqlSugarConnectionStringCheckResult> CheckAsync(string connectionString);
    }
}
