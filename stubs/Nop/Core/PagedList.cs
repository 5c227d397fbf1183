// Stand-in for nopCommerce (the host program): a page of a larger list. Written from the plug-in's callers.
namespace Nop.Core;

public class PagedList<T> : List<T>, IPagedList<T>
{
    public PagedList(IList<T> items, int totalCount) : base(items)
    {
        TotalCount = totalCount;
    }

    /// <summary>
    /// The page pageIndex (counting from 0) of the whole list source.
    /// </summary>
    public PagedList(IList<T> source, int pageIndex, int pageSize)
        : this(source.Skip(pageIndex * pageSize).Take(pageSize).ToList(), source.Count)
    {
    }

    public int TotalCount { get; }
}
