/*
 * Outcome of one connection check: whether a connection opened, and which SqlSugar database type
 * succeeded.
 */
using SqlSugar;

namespace Dalrafen.Abp.SqlSugarCore.ConnectionStringChecker
{
    public class SqlSugarConnectionStringCheckResult
    {
        public DbType DbType { get; set; }
        public bool Connected { get; set; }
    }
}
