// Stand-in for nopCommerce (the host program): the entity GiftCardUsageHistory. Written from the plug-in's callers.
namespace Nop.Core.Domain.Orders;

public partial class GiftCardUsageHistory : BaseEntity
{
    public int UsedWithOrderId { get; set; }
    public decimal UsedValue { get; set; }
}
