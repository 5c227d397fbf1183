// Stand-in for nopCommerce (the host program): the entity Currency. Written from the plug-in's callers.
namespace Nop.Core.Domain.Directory;

public partial class Currency : BaseEntity
{
    public string Name { get; set; }
    public string CurrencyCode { get; set; }
    public decimal Rate { get; set; }
}
