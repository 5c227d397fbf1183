// Stand-in for nopCommerce (the host program): the entity ProductAttributeValue. Written from the plug-in's callers.
namespace Nop.Core.Domain.Catalog;

public partial class ProductAttributeValue : BaseEntity
{
    public int ProductAttributeMappingId { get; set; }
    public string Name { get; set; }
    public decimal PriceAdjustment { get; set; }
    public bool PriceAdjustmentUsePercentage { get; set; }
}
