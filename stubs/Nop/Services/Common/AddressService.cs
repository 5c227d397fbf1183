// Stand-in for nopCommerce (the host program): addresses. Written from the plug-in's callers.
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

public interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);
}

public class AddressService(IRepository<Address> addressRepository) : IAddressService
{
    public virtual async Task<Address> GetAddressByIdAsync(int addressId)
        => addressId > 0 ? await addressRepository.GetByIdAsync(addressId) : null;
}
