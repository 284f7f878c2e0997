using SqlSugar;

namespace Dalrafen.Abp.SqlSugarCore
{
    public partial class SqlSugarDbServices
    {
        /// <summary>
        /// Runs the default lifecycle, then each registered one, on these services and their new client.
        /// </summary>
        protected virtual void ConfigureDbAop(ISqlSugarClient sqlSugarClient)
        {
            DefaultDbContextApplicationLifecycle.Initialized(this);
            foreach (var lifecycle in DbContextApplicationLifecycles)
            {
                lifecycle.Initialized(this);
            }
        }
    }
}
