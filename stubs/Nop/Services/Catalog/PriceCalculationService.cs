// Stand-in for nopCommerce (the host program): price calculation. Written from the plug-in's callers.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;

namespace Nop.Services.Catalog;

public interface IPriceCalculationService
{
    /// <summary>
    /// The price change of an attribute value: a fixed amount, or a percentage of the product price.
    /// </summary>
    Task<decimal> GetProductAttributeValuePriceAdjustmentAsync(Product product, ProductAttributeValue value,
        Customer customer, Store store, decimal? productPrice = null);
}

public class PriceCalculationService : IPriceCalculationService
{
    public virtual Task<decimal> GetProductAttributeValuePriceAdjustmentAsync(Product product, ProductAttributeValue value,
        Customer customer, Store store, decimal? productPrice = null)
        => Task.FromResult(value.PriceAdjustmentUsePercentage
            ? (productPrice ?? product.Price) * value.PriceAdjustment / 100M
            : value.PriceAdjustment);
}
