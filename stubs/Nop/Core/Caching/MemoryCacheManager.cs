// Stand-in for nopCommerce (the host program): the in-memory cache and in-process locker. Written from the plug-in's callers.
using System.Collections.Concurrent;
using Microsoft.Extensions.Caching.Memory;

namespace Nop.Core.Caching;

/// <summary>
/// Cache over IMemoryCache and a lock table in process memory; registered once for the host.
/// </summary>
public class MemoryCacheManager : IStaticCacheManager, ILocker
{
    private readonly IMemoryCache _memoryCache;
    private readonly ConcurrentDictionary<string, DateTime> _locks = new();

    public MemoryCacheManager(IMemoryCache memoryCache)
    {
        _memoryCache = memoryCache;
    }

    public Task<T> GetAsync<T>(CacheKey key)
        => Task.FromResult(_memoryCache.TryGetValue(key.Key, out var value) && value is T typed ? typed : default);

    public Task SetAsync<T>(CacheKey key, T data)
    {
        if (key.CacheTime > 0)
            _memoryCache.Set(key.Key, data, TimeSpan.FromMinutes(key.CacheTime));

        return Task.CompletedTask;
    }

    public Task RemoveAsync(CacheKey key)
    {
        _memoryCache.Remove(key.Key);
        return Task.CompletedTask;
    }

    public async Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action)
    {
        var expiresOnUtc = DateTime.UtcNow + expirationTime;
        while (true)
        {
            if (_locks.TryAdd(resource, expiresOnUtc))
                break;

            //a lock past its expiry is taken over
            if (_locks.TryGetValue(resource, out var heldUntil) && heldUntil < DateTime.UtcNow
                && _locks.TryUpdate(resource, expiresOnUtc, heldUntil))
                break;

            if (_locks.ContainsKey(resource))
                return false;
        }

        try
        {
            await action();
        }
        finally
        {
            _locks.TryRemove(new KeyValuePair<string, DateTime>(resource, expiresOnUtc));
        }

        return true;
    }
}
