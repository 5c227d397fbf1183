// Stand-in for nopCommerce (the host program): the entity ProductAttributeMapping. Written from the plug-in's callers.
namespace Nop.Core.Domain.Catalog;

public partial class ProductAttributeMapping : BaseEntity
{
    public int ProductId { get; set; }
    public int ProductAttributeId { get; set; }
}
