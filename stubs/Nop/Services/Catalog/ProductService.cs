// Stand-in for nopCommerce (the host program): products and their stock. Written from the plug-in's callers.
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);

    Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);

    /// <summary>
    /// The first product with the SKU that is not deleted.
    /// </summary>
    Task<Product> GetProductBySkuAsync(string sku);

    /// <summary>
    /// The SKU of the attribute combination of the attributes when it has one, else the product's SKU.
    /// </summary>
    Task<string> FormatSkuAsync(Product product, string attributesXml = null);

    Task<IList<ProductWarehouseInventory>> GetAllProductWarehouseInventoryRecordsAsync(int productId);

    Task UpdateProductWarehouseInventoryAsync(ProductWarehouseInventory pwi);

    /// <summary>
    /// Records a stock change (a StockQuantityHistory row); no row for a change of zero.
    /// </summary>
    Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity,
        int warehouseId = 0, string message = "", int? combinationId = null);

    /// <summary>
    /// Changes the stock as the product's inventory method says: the product's own quantity, its warehouse record
    /// (the product's warehouse, else the first) or the attribute combination of the attributes; with a history entry.
    /// </summary>
    Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");

    /// <summary>
    /// Stock of a product whose stock is managed per product: its quantity, or the sum over its warehouses
    /// less the reserved quantities; 0 for other inventory methods.
    /// </summary>
    Task<int> GetTotalStockQuantityAsync(Product product);
}

public class ProductService(IProductAttributeParser productAttributeParser,
    IProductAttributeService productAttributeService,
    IRepository<Product> productRepository,
    IRepository<ProductWarehouseInventory> productWarehouseInventoryRepository,
    IRepository<StockQuantityHistory> stockQuantityHistoryRepository) : IProductService
{
    public virtual async Task<Product> GetProductByIdAsync(int productId)
        => productId > 0 ? await productRepository.GetByIdAsync(productId) : null;

    public virtual async Task<IList<Product>> GetProductsByIdsAsync(int[] productIds)
        => productIds is { Length: > 0 } ? await productRepository.GetByIdsAsync(productIds) : new List<Product>();

    public virtual async Task<Product> GetProductBySkuAsync(string sku)
    {
        if (string.IsNullOrWhiteSpace(sku))
            return null;

        sku = sku.Trim();
        return (await productRepository.GetAllAsync(query => query.Where(product => !product.Deleted && product.Sku == sku).OrderBy(product => product.Id)))
            .FirstOrDefault();
    }

    public virtual async Task<string> FormatSkuAsync(Product product, string attributesXml = null)
    {
        var combination = await productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml);
        return !string.IsNullOrEmpty(combination?.Sku) ? combination.Sku : product.Sku;
    }

    public virtual async Task<IList<ProductWarehouseInventory>> GetAllProductWarehouseInventoryRecordsAsync(int productId)
        => await productWarehouseInventoryRepository.GetAllAsync(query => query.Where(pwi => pwi.ProductId == productId).OrderBy(pwi => pwi.Id));

    public virtual async Task UpdateProductWarehouseInventoryAsync(ProductWarehouseInventory pwi)
        => await productWarehouseInventoryRepository.UpdateAsync(pwi);

    public virtual async Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity,
        int warehouseId = 0, string message = "", int? combinationId = null)
    {
        if (quantityAdjustment == 0)
            return;

        await stockQuantityHistoryRepository.InsertAsync(new StockQuantityHistory
        {
            ProductId = product.Id,
            CombinationId = combinationId,
            WarehouseId = warehouseId > 0 ? warehouseId : null,
            QuantityAdjustment = quantityAdjustment,
            StockQuantity = stockQuantity,
            Message = message,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    public virtual async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
    {
        if (quantityToChange == 0)
            return;

        switch (product.ManageInventoryMethod)
        {
            case ManageInventoryMethod.ManageStock when !product.UseMultipleWarehouses:
                product.StockQuantity += quantityToChange;
                await productRepository.UpdateAsync(product);
                await AddStockQuantityHistoryEntryAsync(product, quantityToChange, product.StockQuantity, product.WarehouseId, message);
                break;

            case ManageInventoryMethod.ManageStock:
                var records = await GetAllProductWarehouseInventoryRecordsAsync(product.Id);
                if ((records.FirstOrDefault(pwi => pwi.WarehouseId == product.WarehouseId) ?? records.FirstOrDefault()) is not { } inventory)
                    return;

                inventory.StockQuantity += quantityToChange;
                await UpdateProductWarehouseInventoryAsync(inventory);
                await AddStockQuantityHistoryEntryAsync(product, quantityToChange, inventory.StockQuantity, inventory.WarehouseId, message);
                break;

            case ManageInventoryMethod.ManageStockByAttributes:
                if (await productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml) is not { } combination)
                    return;

                combination.StockQuantity += quantityToChange;
                await productAttributeService.UpdateProductAttributeCombinationAsync(combination);
                await AddStockQuantityHistoryEntryAsync(product, quantityToChange, combination.StockQuantity, 0, message, combination.Id);
                break;
        }
    }

    public virtual async Task<int> GetTotalStockQuantityAsync(Product product)
    {
        if (product.ManageInventoryMethod != ManageInventoryMethod.ManageStock)
            return 0;

        if (!product.UseMultipleWarehouses)
            return product.StockQuantity;

        return (await GetAllProductWarehouseInventoryRecordsAsync(product.Id))
            .Sum(pwi => pwi.StockQuantity - pwi.ReservedQuantity);
    }
}
