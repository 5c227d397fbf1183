// Stand-in for nopCommerce (the host program): customers. Written from the plug-in's callers.
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public interface ICustomerService
{
    Task<Customer> GetCustomerByIdAsync(int customerId);
}

public class CustomerService(IRepository<Customer> customerRepository) : ICustomerService
{
    public virtual async Task<Customer> GetCustomerByIdAsync(int customerId)
        => customerId > 0 ? await customerRepository.GetByIdAsync(customerId) : null;
}
