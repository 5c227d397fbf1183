// Stand-in for nopCommerce (the host program): the entity ProductAttribute. Written from the plug-in's callers.
namespace Nop.Core.Domain.Catalog;

public partial class ProductAttribute : BaseEntity
{
    public string Name { get; set; }
}
