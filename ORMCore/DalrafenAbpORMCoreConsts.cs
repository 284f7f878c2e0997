namespace Dalrafen.Abp.ORMCore;

public static class DalrafenAbpORMCoreConsts
{
    /// <summary>
    /// The configuration section that holds the connection strings, as in "DbConnectionOptions:ConnectionStrings:Default".
    /// </summary>
    public const string DbConnectionOptionKey = "DbConnectionOptions";

    /// <summary>
    /// The fixed id of the "Default" tenant.
    /// </summary>
    public static readonly Guid DefaultTenantId = new("3a0c0d4e-0000-0000-0000-000000000001");
}
