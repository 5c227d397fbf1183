// Stand-in for nopCommerce (the host program): the entity ShipmentItem. Written from the plug-in's callers.
namespace Nop.Core.Domain.Shipping;

public partial class ShipmentItem : BaseEntity
{
    public int ShipmentId { get; set; }
    public int OrderItemId { get; set; }
    public int Quantity { get; set; }
    public int WarehouseId { get; set; }
}
