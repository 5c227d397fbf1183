// Stand-in for nopCommerce (the host program): the store context of a request. Written from the plug-in's callers.
using Nop.Core.Domain.Stores;

namespace Nop.Core;

public interface IStoreContext
{
    Task<Store> GetCurrentStoreAsync();

    /// <summary>
    /// Id of the store whose settings the admin pages edit; 0 for all stores.
    /// </summary>
    Task<int> GetActiveStoreScopeConfigurationAsync();
}
