// Stand-in for nopCommerce (the host program): the cache shared by all requests. Written from the plug-in's callers.
namespace Nop.Core.Caching;

public interface IStaticCacheManager
{
    /// <summary>
    /// The cached value, or the default of T when the key is not cached.
    /// </summary>
    Task<T> GetAsync<T>(CacheKey key);

    Task SetAsync<T>(CacheKey key, T data);

    Task RemoveAsync(CacheKey key);
}
