// Stand-in for nopCommerce (the host program): the entity Manufacturer. Written from the plug-in's callers.
namespace Nop.Core.Domain.Catalog;

public partial class Manufacturer : BaseEntity
{
    public string Name { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
}
