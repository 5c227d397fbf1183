// Stand-in for nopCommerce (the host program): the base record of grid search models. Written from the plug-in's callers.
namespace Nop.Web.Framework.Models;

/// <summary>
/// Base record of a search model a grid posts: the filters of the derived record plus the page asked for
/// </summary>
public abstract partial record BaseSearchModel : BaseNopModel
{
    /// <summary>
    /// Page size of a grid before the user picks another
    /// </summary>
    public const int DefaultGridPageSize = 15;

    /// <summary>
    /// Gets or sets the 1-based page number
    /// </summary>
    public int Page { get; set; } = 1;

    /// <summary>
    /// Gets or sets the page size
    /// </summary>
    public int PageSize { get; set; } = DefaultGridPageSize;

    /// <summary>
    /// Sets the first page and the default page size of the grid
    /// </summary>
    public void SetGridPageSize()
    {
        Page = 1;
        PageSize = DefaultGridPageSize;
    }
}
