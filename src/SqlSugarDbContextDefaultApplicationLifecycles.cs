using Dalrafen.Abp.ORMCore;
using Volo.Abp;

namespace Dalrafen.Abp.SqlSugarCore;

/// <summary>
/// Runs first after each Initialize: rows of <see cref="ISoftDelete"/> entities whose IsDeleted is true are
/// left out of every read, while the DeleteReal methods remove rows for good.
/// </summary>
public class SqlSugarDbContextDefaultApplicationLifecycles : IDbContextApplicationLifecycles
{
    public virtual void Initialized(IDatabaseServices databaseServices)
    {
        ((ISqlSugarDbServices)databaseServices).SqlSugarClient.QueryFilter.AddTableFilter<ISoftDelete>(x => !x.IsDeleted);
    }
}
