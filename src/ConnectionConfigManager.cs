/*
 * Keeps one process-wide dictionary that maps a key to a SqlSugar connection config and its model.
 * A hybrid cache entry serves as a freshness marker for each key. When that entry is missing,
 * because it expired after a day or was removed, its factory drops the local dictionary entry. The
 * next lookup then rebuilds the pair through the caller's function. Remove clears the marker first
 * and then the local entry.
 */
using Dalrafen.Abp.ORMCore;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;
using Volo.Abp.Caching.Hybrid;
using Volo.Abp.Collections;
using Volo.Abp.DependencyInjection;
using Microsoft.Extensions.Caching.Hybrid;

namespace Dalrafen.Abp.SqlSugarCore;
/// <summary>
/// 上下文数据库链接配置-简约版
/// </summary>
public class ConnectionConfigManager : ISingletonDependency
{
    private IAbpLazyServiceProvider LazyServiceProvider { get; }

    public ConnectionConfigManager(
        IAbpLazyServiceProvider lazyServiceProvider)
    {
        LazyServiceProvider = lazyServiceProvider;
    }

    /// <summary>
    /// This is resolved through the lazy provider on every access, not held from the constructor.
    /// </summary>
    private IHybridCache<ConnectionConfigCache> Caches => LazyServiceProvider
        .GetRequiredService<IHybridCache<ConnectionConfigCache>>();

    /// <summary>
    /// The field is static, so all instances share it; its concurrency level is the processor count
    /// and its initial capacity is 10.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (ConnectionConfig connectionConfig, IMutableModel effectiveModel
        )> ConnectionConfigs = new(Environment.ProcessorCount, 10);

    public virtual (ConnectionConfig connectionConfig, IMutableModel effectiveModel) GetOrAdd(
        string key,
        Func<(ConnectionConfig connectionConfig, IMutableModel effectiveModel)> func)
    {
        //检查当前缓存是否存在
        Caches.GetOrCreateAsync(key,
            async () => new ConnectionConfigCache
            { State = ConnectionConfigs.Remove(key, out _) },
            optionsFactory: () => new HybridCacheEntryOptions
            {
                //分布式过期时间
                Expiration = TimeSpan.FromDays(1),
                //客户端过期时间
                LocalCacheExpiration = TimeSpan.FromDays(1)
            }, hideErrors: false).Wait();
        // The function runs only when the key is absent, but ConcurrentDictionary may call it more
        // than once under contention.
        return ConnectionConfigs.GetOrAdd(key, f => func.Invoke());
    }

    public virtual async Task<(ConnectionConfig connectionConfig, IMutableModel effectiveModel)> GetOrAddAsync(string key,
        Func<(ConnectionConfig connectionConfig, IMutableModel effectiveModel)> func)
    {
        //检查当前缓存是否存在
        await Caches.GetOrCreateAsync(key,
            async () => new ConnectionConfigCache
            {
                State = ConnectionConfigs.Remove(key, out _)
            }, optionsFactory: () => new HybridCacheEntryOptions
            {
                //分布式过期时间
                Expiration = TimeSpan.FromDays(1),
                //客户端过期时间
                LocalCacheExpiration = TimeSpan.FromDays(1)
            }, hideErrors: false);
        // This is the same flow as GetOrAdd without blocking the calling thread on the cache call.
        return ConnectionConfigs.GetOrAdd(key, f => func.Invoke());
    }

    public virtual bool Remove(string key, out (ConnectionConfig connectionConfig, IMutableModel effectiveModel) res)
    {
        // Once the marker is removed, a later GetOrAdd elsewhere that finds no cache entry also
        // drops its own local copy.
        Caches.RemoveAsync(key).Wait();
        return ConnectionConfigs.Remove(key, out res);
    }

    public virtual async Task<bool> RemoveAsync(string key)
    {
        await Caches.RemoveAsync(key);
        return ConnectionConfigs.Remove(key, out _);
    }
}
