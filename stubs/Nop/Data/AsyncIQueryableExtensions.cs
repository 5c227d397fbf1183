// Stand-in for nopCommerce (the host program): the async query methods the plug-in calls on IQueryable. Written from the plug-in's callers.
using System.Linq.Expressions;
using LinqToDB.Async;
using Nop.Core;

namespace System.Linq;

/// <summary>
/// Async query methods handed on to linq2db (whose own live in LinqToDB.Async, which callers do not import).
/// </summary>
public static class AsyncIQueryableExtensions
{
    public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source)
        => AsyncExtensions.ToListAsync(source);

    public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate)
        => AsyncExtensions.FirstOrDefaultAsync(source, predicate);

    public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate)
        => AsyncExtensions.CountAsync(source, predicate);

    /// <summary>
    /// One page of the query (pageIndex counts from 0) and the count of all its rows.
    /// </summary>
    public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize)
    {
        pageIndex = Math.Max(pageIndex, 0);
        pageSize = Math.Max(pageSize, 1);
        var count = await AsyncExtensions.CountAsync(source);
        var items = await AsyncExtensions.ToListAsync(source.Skip(pageIndex * pageSize).Take(pageSize));

        return new PagedList<T>(items, count);
    }
}
