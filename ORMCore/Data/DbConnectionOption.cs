using Volo.Abp.Data;

namespace Dalrafen.Abp.ORMCore.Data;

/// <summary>
/// Bound from the section <see cref="DalrafenAbpORMCoreConsts.DbConnectionOptionKey"/>.
/// </summary>
public class DbConnectionOption
{
    public ConnectionStrings ConnectionStrings { get; set; } = new();
}
