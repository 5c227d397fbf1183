// Stand-in for nopCommerce (the host program): a page of a larger list. Written from the plug-in's callers.
namespace Nop.Core;

public class PagedList<T> : List<T>, IPagedList<T>
{
    public PagedList(IList<T> items, int totalCount) : base(items)
    {
        TotalCount = totalCount;
    }

    public int TotalCount { get; }
}
