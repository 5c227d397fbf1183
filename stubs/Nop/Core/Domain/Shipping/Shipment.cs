// Stand-in for nopCommerce (the host program): the entity Shipment. Written from the plug-in's callers.
namespace Nop.Core.Domain.Shipping;

public partial class Shipment : BaseEntity
{
    public int OrderId { get; set; }
    public string TrackingNumber { get; set; }
    public decimal? TotalWeight { get; set; }
    public DateTime? ShippedDateUtc { get; set; }
    public DateTime? DeliveryDateUtc { get; set; }
    public DateTime? ReadyForPickupDateUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public string AdminComment { get; set; }
}
