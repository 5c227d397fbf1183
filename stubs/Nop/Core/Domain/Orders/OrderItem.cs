// Stand-in for nopCommerce (the host program): the entity OrderItem. Written from the plug-in's callers.
namespace Nop.Core.Domain.Orders;

public partial class OrderItem : BaseEntity
{
    public int OrderId { get; set; }
    public int ProductId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPriceInclTax { get; set; }
    public decimal PriceInclTax { get; set; }
    public decimal PriceExclTax { get; set; }
    public string AttributeDescription { get; set; }
    public string AttributesXml { get; set; }
    public decimal? ItemWeight { get; set; }
}
