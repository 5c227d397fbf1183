// Stand-in for nopCommerce (the host program): the enum ManageInventoryMethod. Written from the plug-in's callers.
namespace Nop.Core.Domain.Catalog;

public enum ManageInventoryMethod
{
    DontManageStock = 0,
    ManageStock = 1,
    ManageStockByAttributes = 2
}
