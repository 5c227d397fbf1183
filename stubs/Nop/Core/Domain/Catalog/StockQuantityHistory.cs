// Stand-in for nopCommerce (the host program): the entity StockQuantityHistory. Written from the plug-in's callers.
namespace Nop.Core.Domain.Catalog;

public partial class StockQuantityHistory : BaseEntity
{
    public int ProductId { get; set; }
    public int? CombinationId { get; set; }
    public int? WarehouseId { get; set; }
    public int QuantityAdjustment { get; set; }
    public int StockQuantity { get; set; }
    public string Message { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
