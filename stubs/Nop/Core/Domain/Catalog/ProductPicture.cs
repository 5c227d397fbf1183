// Stand-in for nopCommerce (the host program): the entity ProductPicture. Written from the plug-in's callers.
namespace Nop.Core.Domain.Catalog;

public partial class ProductPicture : BaseEntity
{
    public int ProductId { get; set; }
    public int PictureId { get; set; }
    public int DisplayOrder { get; set; }
}
