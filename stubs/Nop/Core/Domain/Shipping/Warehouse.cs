// Stand-in for nopCommerce (the host program): the entity Warehouse. Written from the plug-in's callers.
namespace Nop.Core.Domain.Shipping;

public partial class Warehouse : BaseEntity
{
    public string Name { get; set; }
}
