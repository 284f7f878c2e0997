namespace Dalrafen.Abp.SqlSugarCore;

/// <summary>
/// The hybrid-cache entry of <see cref="ConnectionConfigManager"/>: while it exists, the process's stored
/// config of its key is current.
/// </summary>
public class ConnectionConfigCache
{
    public bool State { get; set; }

    /// <summary>
    /// One key per tenant, context type and connection string.
    /// </summary>
    public static string GetCacheKey(Guid? tenantId, Type contextType, string connectionString)
    {
        return $"ConnectionConfig:{tenantId}:{contextType.FullName}:{connectionString}";
    }
}
