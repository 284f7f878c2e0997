using System.Data;
using Dalrafen.Abp.ORMCore.DbRepositories;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Users;

namespace Dalrafen.Abp.ORMCore;

/// <summary>
/// Database services of one context type and connection string: call <see cref="Initialize"/> first, then
/// take repositories. Repositories share these services, their connection and any open transaction.
/// </summary>
public interface IDatabaseServices : IDisposable
{
    IDbRepository<TEntity, TKey> GetDbRepository<TEntity, TKey>() where TEntity : class, IEntity<TKey>, new();

    IDbRepository<TEntity> GetDbRepository<TEntity>() where TEntity : class, IEntity, new();

    ICurrentTenant CurrentTenant { get; }

    ICurrentUser CurrentUserService { get; }

    IClock Clock { get; }

    /// <summary>
    /// Detects the database type of <paramref name="connectionString"/> (a string that reaches no database
    /// throws <see cref="ArgumentException"/>) and maps the entity types of <paramref name="contextType"/>'s
    /// DbSet properties with the EF model that <paramref name="func"/> builds.
    /// </summary>
    void Initialize(Type contextType, string connectionString, Action<ModelBuilder>? func);

    Task<bool> BackupDataBaseAsync(string saveFilePath, string name);

    Task<bool> CreateDatabaseAsync(CancellationToken cancellationToken = default);

    Task BeginAsync(CancellationToken cancellationToken = default);

    Task BeginAsync(IsolationLevel level, CancellationToken cancellationToken = default);

    Task CommitAsync(CancellationToken cancellationToken = default);

    Task RollbackAsync(CancellationToken cancellationToken = default);

    Task SaveChangesAsync(CancellationToken cancellationToken = default);
}
