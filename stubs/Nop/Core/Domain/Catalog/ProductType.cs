// Stand-in for nopCommerce (the host program): the enum ProductType. Written from the plug-in's callers.
namespace Nop.Core.Domain.Catalog;

public enum ProductType
{
    SimpleProduct = 5
}
