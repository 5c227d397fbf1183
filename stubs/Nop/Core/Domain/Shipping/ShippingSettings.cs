// Stand-in for nopCommerce (the host program): the settings class ShippingSettings. Written from the plug-in's callers.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Shipping;

public partial class ShippingSettings : ISettings
{
    public int ShippingOriginAddressId { get; set; }
}
