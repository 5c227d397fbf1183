// Stand-in for nopCommerce (the host program): the base record of a grid's page of rows. Written from the plug-in's callers.
using Nop.Core;

namespace Nop.Web.Framework.Models;

/// <summary>
/// One page of grid rows, answered as JSON (data, recordsTotal, recordsFiltered with ASP.NET Core's camel case)
/// </summary>
/// <typeparam name="T">Row model type</typeparam>
public abstract partial record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
{
    /// <summary>
    /// Gets or sets the rows of the page
    /// </summary>
    public IEnumerable<T> Data { get; set; }

    /// <summary>
    /// Gets or sets the number of rows that match the search
    /// </summary>
    public int RecordsFiltered { get; set; }

    /// <summary>
    /// Gets or sets the number of rows in total
    /// </summary>
    public int RecordsTotal { get; set; }

    /// <summary>
    /// Fills the page from a search model and a paged list
    /// </summary>
    /// <typeparam name="TSearchModel">Search model type</typeparam>
    /// <typeparam name="TItem">Type of the paged list's items</typeparam>
    /// <param name="searchModel">Search model the grid posted</param>
    /// <param name="listItems">Paged list of the rows' source items</param>
    /// <param name="dataFillFunction">Makes the rows</param>
    /// <returns>This model</returns>
    public BasePagedListModel<T> PrepareToGrid<TSearchModel, TItem>(TSearchModel searchModel, IPagedList<TItem> listItems,
        Func<IEnumerable<T>> dataFillFunction) where TSearchModel : BaseSearchModel
    {
        ArgumentNullException.ThrowIfNull(searchModel);
        ArgumentNullException.ThrowIfNull(dataFillFunction);

        Data = dataFillFunction();
        RecordsTotal = listItems?.TotalCount ?? 0;
        RecordsFiltered = RecordsTotal;

        return this;
    }
}
