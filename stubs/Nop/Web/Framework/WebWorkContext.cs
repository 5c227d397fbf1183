// Stand-in for nopCommerce (the host program): the work context of a request. Written from the plug-in's callers.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Vendors;
using Nop.Data;

namespace Nop.Web.Framework;

/// <summary>
/// Work context of the stand-in, which has no sign-in: every request is made by the host's admin, the first customer
/// of the database (added on first use when there is none). The admin belongs to no vendor.
/// </summary>
public partial class WebWorkContext(IRepository<Customer> customerRepository) : IWorkContext
{
    /// <summary>
    /// User name of the admin the work context adds when the database has no customer
    /// </summary>
    public const string AdminUsername = "admin";

    private readonly IRepository<Customer> _customerRepository = customerRepository;
    private Customer _cachedCustomer;

    /// <summary>
    /// Gets the current customer: the host's admin
    /// </summary>
    /// <returns>A task that represents the asynchronous operation; its result is the customer</returns>
    public virtual async Task<Customer> GetCurrentCustomerAsync()
    {
        if (_cachedCustomer != null)
            return _cachedCustomer;

        var customer = (await _customerRepository.GetAllAsync(query => query.OrderBy(c => c.Id).Take(1))).FirstOrDefault();
        if (customer == null)
        {
            customer = new Customer { Username = AdminUsername };
            await _customerRepository.InsertAsync(customer);
        }

        _cachedCustomer = customer;

        return customer;
    }

    /// <summary>
    /// Gets the vendor of the current customer: none, the host's admin is no vendor
    /// </summary>
    /// <returns>A task that represents the asynchronous operation; its result is null</returns>
    public virtual Task<Vendor> GetCurrentVendorAsync()
    {
        return Task.FromResult<Vendor>(null);
    }
}
