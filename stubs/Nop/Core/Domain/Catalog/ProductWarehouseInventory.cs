// Stand-in for nopCommerce (the host program): the entity ProductWarehouseInventory. Written from the plug-in's callers.
namespace Nop.Core.Domain.Catalog;

public partial class ProductWarehouseInventory : BaseEntity
{
    public int ProductId { get; set; }
    public int WarehouseId { get; set; }
    public int StockQuantity { get; set; }
    public int ReservedQuantity { get; set; }
}
