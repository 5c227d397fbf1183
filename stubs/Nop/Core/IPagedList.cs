// Stand-in for nopCommerce (the host program): a page of a larger list. Written from the plug-in's callers.
namespace Nop.Core;

/// <summary>
/// A page of items together with the count of the whole list.
/// </summary>
public interface IPagedList<T> : IList<T>
{
    int TotalCount { get; }
}
