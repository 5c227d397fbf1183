// Stand-in for nopCommerce (the host program): manufacturers of products. Written from the plug-in's callers.
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface IManufacturerService
{
    Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);

    /// <summary>
    /// The product's manufacturer links in display order; unless showHidden, only those of published manufacturers.
    /// </summary>
    Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false);
}

public class ManufacturerService(IRepository<Manufacturer> manufacturerRepository,
    IRepository<ProductManufacturer> productManufacturerRepository) : IManufacturerService
{
    public virtual async Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId)
        => manufacturerId > 0 ? await manufacturerRepository.GetByIdAsync(manufacturerId) : null;

    public virtual async Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false)
        => await productManufacturerRepository.GetAllAsync(query =>
            from productManufacturer in query
            join manufacturer in manufacturerRepository.Table on productManufacturer.ManufacturerId equals manufacturer.Id
            where productManufacturer.ProductId == productId && !manufacturer.Deleted && (showHidden || manufacturer.Published)
            orderby productManufacturer.DisplayOrder, productManufacturer.Id
            select productManufacturer);
}
