// Stand-in for nopCommerce (the host program): countries, states and currencies. Written from the plug-in's callers.
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

/// <summary>
/// nopCommerce's ICountryService, IStateProvinceService and ICurrencyService have many more
/// methods, such as GetAllCountriesAsync.
/// </summary>
public interface ICountryService
{
    Task<Country> GetCountryByIdAsync(int countryId);
}

public interface IStateProvinceService
{
    Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
}

public interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);
}

public class CountryService(IRepository<Country> countryRepository) : ICountryService
{
    public virtual async Task<Country> GetCountryByIdAsync(int countryId)
        => countryId > 0 ? await countryRepository.GetByIdAsync(countryId) : null;
}

public class StateProvinceService(IRepository<StateProvince> stateProvinceRepository) : IStateProvinceService
{
    public virtual async Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId)
        => stateProvinceId > 0 ? await stateProvinceRepository.GetByIdAsync(stateProvinceId) : null;
}

public class CurrencyService(IRepository<Currency> currencyRepository) : ICurrencyService
{
    public virtual async Task<Currency> GetCurrencyByIdAsync(int currencyId)
        => currencyId > 0 ? await currencyRepository.GetByIdAsync(currencyId) : null;
}
