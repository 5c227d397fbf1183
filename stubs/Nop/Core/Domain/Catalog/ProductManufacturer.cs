// Stand-in for nopCommerce (the host program): the entity ProductManufacturer. Written from the plug-in's callers.
namespace Nop.Core.Domain.Catalog;

public partial class ProductManufacturer : BaseEntity
{
    public int ProductId { get; set; }
    public int ManufacturerId { get; set; }
    public int DisplayOrder { get; set; }
}
