// Stand-in for nopCommerce (the host program): the store context of a request. Written from the plug-in's callers.
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;

namespace Nop.Web.Framework;

/// <summary>
/// Store context: the current store is the one whose Url has the request's host and port, else the first store
/// (by display order). The store whose settings the admin pages edit is chosen with the query value storeScope
/// (e.g. ?storeScope=2, 0 for all stores) and kept as a generic attribute of the current customer.
/// </summary>
public partial class WebStoreContext(IGenericAttributeService genericAttributeService,
    IHttpContextAccessor httpContextAccessor,
    IRepository<Store> storeRepository,
    IWorkContext workContext) : IStoreContext
{
    /// <summary>
    /// Name of the query value that chooses the store scope of the admin pages
    /// </summary>
    public const string StoreScopeQueryName = "storeScope";

    /// <summary>
    /// Key of the customer's generic attribute that keeps the chosen store scope
    /// </summary>
    public const string StoreScopeAttribute = "AdminAreaStoreScopeConfiguration";

    private readonly IGenericAttributeService _genericAttributeService = genericAttributeService;
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    private readonly IRepository<Store> _storeRepository = storeRepository;
    private readonly IWorkContext _workContext = workContext;
    private IList<Store> _cachedStores;
    private Store _cachedStore;

    private async Task<IList<Store>> GetStoresAsync()
    {
        return _cachedStores ??= await _storeRepository.GetAllAsync(query => query.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id));
    }

    /// <summary>
    /// Gets the current store
    /// </summary>
    /// <returns>A task that represents the asynchronous operation; its result is the store</returns>
    public virtual async Task<Store> GetCurrentStoreAsync()
    {
        if (_cachedStore != null)
            return _cachedStore;

        var stores = await GetStoresAsync();
        var host = _httpContextAccessor.HttpContext?.Request.Host;

        var store = host?.HasValue == true
            ? stores.FirstOrDefault(s => Uri.TryCreate(s.Url?.Trim(), UriKind.Absolute, out var url)
                && string.Equals(url.Authority, host.Value.Value, StringComparison.OrdinalIgnoreCase))
            : null;

        _cachedStore = store ?? stores.FirstOrDefault() ?? throw new InvalidOperationException("No store could be loaded");

        return _cachedStore;
    }

    /// <summary>
    /// Gets the id of the store whose settings the admin pages edit; 0 for all stores (always so with one store)
    /// </summary>
    /// <returns>A task that represents the asynchronous operation; its result is the store id</returns>
    public virtual async Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        var stores = await GetStoresAsync();
        if (stores.Count < 2)
            return 0;

        var customer = await _workContext.GetCurrentCustomerAsync();

        var query = _httpContextAccessor.HttpContext?.Request.Query;
        if (query != null && int.TryParse(query[StoreScopeQueryName].ToString(), out var chosenStoreId))
            await _genericAttributeService.SaveAttributeAsync(customer, StoreScopeAttribute, chosenStoreId);

        var storeId = await _genericAttributeService.GetAttributeAsync<int>(customer, StoreScopeAttribute);

        return stores.Any(s => s.Id == storeId) ? storeId : 0;
    }
}
