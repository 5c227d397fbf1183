// Stand-in for nopCommerce (the host program): the key of a cache entry. Written from the plug-in's callers.
namespace Nop.Core.Caching;

public class CacheKey
{
    public CacheKey(string key)
    {
        Key = key;
    }

    public string Key { get; }

    /// <summary>
    /// Minutes the entry is kept.
    /// </summary>
    public int CacheTime { get; set; } = 60;
}
