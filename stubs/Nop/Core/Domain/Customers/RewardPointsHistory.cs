// Stand-in for nopCommerce (the host program): the entity RewardPointsHistory. Written from the plug-in's callers.
namespace Nop.Core.Domain.Customers;

public partial class RewardPointsHistory : BaseEntity
{
    public decimal UsedAmount { get; set; }
}
