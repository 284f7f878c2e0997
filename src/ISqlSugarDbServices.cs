/*
 * Extends the shared database services contract so callers can also get the underlying
 * ISqlSugarClient.
 */
using SqlSugar;
using Volo.Abp.Uow;
using IDatabaseServices=Dalrafen.Abp.ORMCore.IDatabaseServices;
namespace Dalrafen.Abp.SqlSugarCore
{
    public interface ISqlSugarDbServices:IDatabaseServices
    {
        ISqlSugarClient SqlSugarClient { get; }
    }
}
