// Stand-in for the ABP packages that no registry serves here (Volo.Abp.Ddd.Domain, .Data, .MultiTenancy,
// .Caching, .Timing, .Uow, .Security, .Guids, .Auditing): ABP is the host framework that loads this module,
// so only the members that the module's code calls are here, written from those callers.
using System.Security.Claims;
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Caching.Hybrid;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy.ConfigurationStore;

namespace Volo.Abp.Auditing
{
    public interface IHasDeletionTime : ISoftDelete
    {
        DateTime? DeletionTime { get; }
    }

    public interface IDeletionAuditedObject : IHasDeletionTime
    {
        Guid? DeleterId { get; }
    }
}

namespace Volo.Abp.Domain
{
    /// <summary>
    /// Registers the stand-in services of this project (by ABP's conventions), the tenants of the
    /// configuration and Microsoft's HybridCache behind <see cref="IHybridCache{TCacheItem}"/>.
    /// </summary>
    public class AbpDddDomainModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            Configure<AbpDefaultTenantStoreOptions>(context.Services.GetConfiguration());
            context.Services.AddHybridCache();
            context.Services.AddSingleton(typeof(IHybridCache<>), typeof(AbpHybridCache<>));
        }
    }
}

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity
    {
    }

    public interface IEntity<TKey> : IEntity
    {
        TKey Id { get; }
    }

    public abstract class Entity<TKey> : IEntity<TKey>
    {
        public virtual TKey Id { get; protected set; } = default!;

        protected Entity()
        {
        }

        protected Entity(TKey id)
        {
            Id = id;
        }
    }

    public interface IHasConcurrencyStamp
    {
        string ConcurrencyStamp { get; set; }
    }

    /// <summary>Thrown where an entity that must exist has no row.</summary>
    public class EntityNotFoundException : AbpException
    {
        public EntityNotFoundException(Type entityType, object? id)
            : base($"There is no {entityType.FullName} with id {id}.")
        {
        }
    }
}

namespace Volo.Abp.Data
{
    public class ConnectionStrings : Dictionary<string, string?>
    {
    }

    public class AbpDbConnectionOptions
    {
        public ConnectionStrings ConnectionStrings { get; set; } = new();
    }

    public class ExtraPropertyDictionary : Dictionary<string, object?>
    {
    }

    public interface IHasExtraProperties
    {
        ExtraPropertyDictionary ExtraProperties { get; }
    }

    public class AbpDbConcurrencyException : AbpException
    {
        public AbpDbConcurrencyException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface ICurrentTenant
    {
        Guid? Id { get; }
    }

    /// <summary>No tenant is resolved here, so the id is always null.</summary>
    public class CurrentTenant : ICurrentTenant, ITransientDependency
    {
        public Guid? Id => null;
    }

    public class TenantConfiguration
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = null!;
        public string? NormalizedName { get; set; }
        public Data.ConnectionStrings? ConnectionStrings { get; set; }
        public bool IsActive { get; set; }
    }
}

namespace Volo.Abp.MultiTenancy.ConfigurationStore
{
    public class AbpDefaultTenantStoreOptions
    {
        public TenantConfiguration[] Tenants { get; set; } = Array.Empty<TenantConfiguration>();
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        Guid? Id { get; }
    }

    /// <summary>Reads the NameIdentifier claim of the current principal; nothing signs in here.</summary>
    public class CurrentUser : ICurrentUser, ITransientDependency
    {
        public Guid? Id => Guid.TryParse((Thread.CurrentPrincipal as ClaimsPrincipal)?.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id) ? id : null;
    }
}

namespace Volo.Abp.Timing
{
    public interface IClock
    {
        DateTime Now { get; }
    }

    public class Clock : IClock, ISingletonDependency
    {
        /// <summary>
        /// Always local time in this stub; ABP's Clock returns DateTime.UtcNow instead when
        /// AbpClockOptions.Kind is Utc.
        /// </summary>
        public DateTime Now => DateTime.Now;
    }
}

namespace Volo.Abp.Guids
{
    public class AbpSequentialGuidGeneratorOptions
    {
    }

    public enum SequentialGuidType
    {
        SequentialAsString,
        SequentialAsBinary,
        SequentialAtEnd
    }
}

namespace Volo.Abp.Uow
{
    public interface IUnitOfWorkEnabled
    {
    }

    public interface IUnitOfWorkManager
    {
    }

    public interface IUnitOfWorkManagerAccessor
    {
        IUnitOfWorkManager UnitOfWorkManager { get; }
    }
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
    }
}

namespace Volo.Abp.Caching.Hybrid
{
    public interface IHybridCache<TCacheItem>
    {
        Task<TCacheItem?> GetOrCreateAsync(string key, Func<Task<TCacheItem>> factory, Func<HybridCacheEntryOptions>? optionsFactory = null, bool? hideErrors = null);

        Task RemoveAsync(string key);
    }

    /// <summary>Hands on to Microsoft's <see cref="HybridCache"/>; keeps no cache of its own.</summary>
    public class AbpHybridCache<TCacheItem> : IHybridCache<TCacheItem>
    {
        private readonly HybridCache _cache;

        public AbpHybridCache(HybridCache cache)
        {
            _cache = cache;
        }

        public async Task<TCacheItem?> GetOrCreateAsync(string key, Func<Task<TCacheItem>> factory, Func<HybridCacheEntryOptions>? optionsFactory = null, bool? hideErrors = null)
        {
            try
            {
                // The key goes to HybridCache exactly as given, whereas ABP's AbpHybridCache first
                // normalizes it with the cache name and current tenant.
                return await _cache.GetOrCreateAsync(key, async _ => await factory(), optionsFactory?.Invoke());
            }
            catch when (hideErrors == true)
            {
                // Errors are swallowed only when hideErrors is true, so a null argument rethrows
                // here, whereas ABP falls back to its HideErrors option in that case.
                return default;
            }
        }

        public Task RemoveAsync(string key) => _cache.RemoveAsync(key).AsTask();
    }
}
