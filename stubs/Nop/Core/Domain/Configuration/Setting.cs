// Stand-in for nopCommerce (the host program): the entity Setting. Written from the plug-in's callers.
namespace Nop.Core.Domain.Configuration;

public partial class Setting : BaseEntity
{
    public string Name { get; set; }
    public string Value { get; set; }
    public int StoreId { get; set; }
}
