// Stand-in for nopCommerce (the host program): the entity Product. Written from the plug-in's callers.
namespace Nop.Core.Domain.Catalog;

public partial class Product : BaseEntity
{
    /// <summary>
    /// Carries only some of nopCommerce's Product columns. The real entity has many more, such as
    /// VendorId and ProductTemplateId.
    /// </summary>
    public int ProductTypeId { get; set; }
    public string Name { get; set; }
    public string ShortDescription { get; set; }
    public string FullDescription { get; set; }
    public string Sku { get; set; }
    public string ManufacturerPartNumber { get; set; }
    public string Gtin { get; set; }
    public bool IsDownload { get; set; }
    public int ManageInventoryMethodId { get; set; }
    public bool UseMultipleWarehouses { get; set; }
    public int StockQuantity { get; set; }
    public decimal Price { get; set; }
    public decimal Weight { get; set; }
    public decimal Length { get; set; }
    public decimal Width { get; set; }
    public decimal Height { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
    public bool IsShipEnabled { get; set; }
    public int WarehouseId { get; set; }
    public int TaxCategoryId { get; set; }
    public bool IsTaxExempt { get; set; }

    public ManageInventoryMethod ManageInventoryMethod
    {
        get => (ManageInventoryMethod)ManageInventoryMethodId;
        set => ManageInventoryMethodId = (int)value;
    }
}
