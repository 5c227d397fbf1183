// Stand-in for nopCommerce (the host program): the work context of a request. Written from the plug-in's callers.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Vendors;

namespace Nop.Core;

public interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();

    /// <summary>
    /// The vendor the current customer belongs to; null for a shop admin.
    /// </summary>
    Task<Vendor> GetCurrentVendorAsync();
}
