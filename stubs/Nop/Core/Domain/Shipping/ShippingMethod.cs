// Stand-in for nopCommerce (the host program): the entity ShippingMethod. Written from the plug-in's callers.
namespace Nop.Core.Domain.Shipping;

public partial class ShippingMethod : BaseEntity
{
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
}
