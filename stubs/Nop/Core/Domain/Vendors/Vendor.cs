// Stand-in for nopCommerce (the host program): the entity Vendor. Written from the plug-in's callers.
namespace Nop.Core.Domain.Vendors;

public partial class Vendor : BaseEntity
{
}
