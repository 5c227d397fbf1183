// Stand-in for nopCommerce (the host program): the enum ShippingStatus. Written from the plug-in's callers.
namespace Nop.Core.Domain.Shipping;

public enum ShippingStatus
{
    ShippingNotRequired = 10,
    NotYetShipped = 20,
    PartiallyShipped = 25,
    Shipped = 30,
    Delivered = 40
}
