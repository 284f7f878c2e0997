namespace Dalrafen.Abp.ORMCore;

/// <summary>
/// Marks an entity type whose mapping is taken only from its own entry of the EF model, never borrowed from
/// a derived entity.
/// </summary>
public interface IDbEntityConfiguration
{
}
