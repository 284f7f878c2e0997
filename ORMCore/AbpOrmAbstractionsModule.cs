using Volo.Abp.Domain;
using Volo.Abp.Modularity;

namespace Dalrafen.Abp.ORMCore;

/// <summary>
/// The abstractions that an ORM module of Dalrafen builds on: database services and repositories.
/// </summary>
[DependsOn(typeof(AbpDddDomainModule))]
public class AbpOrmAbstractionsModule : AbpModule
{
}
