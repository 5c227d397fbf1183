// Stand-in for nopCommerce (the host program): tax on product prices. Written from the plug-in's callers.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Services.Configuration;

namespace Nop.Services.Tax;

/// <summary>
/// Tax rate of a product = the setting "tax.rate.taxcategoryid{product.TaxCategoryId}" in percent (none: 0);
/// the setting "taxsettings.pricesincludetax" says whether catalog prices are entered with tax.
/// </summary>
public interface ITaxService
{
    /// <summary>
    /// The price with or without tax, and the tax rate applied.
    /// </summary>
    Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);
}

public class TaxService(ISettingService settingService) : ITaxService
{
    public virtual async Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer)
    {
        var taxRate = product.IsTaxExempt
            ? decimal.Zero
            : await settingService.GetSettingByKeyAsync<decimal>($"tax.rate.taxcategoryid{product.TaxCategoryId}");
        var pricesIncludeTax = await settingService.GetSettingByKeyAsync<bool>("taxsettings.pricesincludetax");

        if (includingTax && !pricesIncludeTax)
            price += price * taxRate / 100M;
        else if (!includingTax && pricesIncludeTax)
            price /= 1 + taxRate / 100M;

        return (price, taxRate);
    }
}
