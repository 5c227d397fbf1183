// Stand-in for nopCommerce (the host program): the entity StoreMapping. Written from the plug-in's callers.
namespace Nop.Core.Domain.Stores;

public partial class StoreMapping : BaseEntity
{
    public int EntityId { get; set; }
    public string EntityName { get; set; }
    public int StoreId { get; set; }
}
