// Stand-in for nopCommerce (the host program): gift card usages and reward points of orders. Written from the plug-in's callers.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace Nop.Services.Orders;

public interface IGiftCardService
{
    /// <summary>
    /// The gift card amounts used to pay the order.
    /// </summary>
    Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);
}

public interface IRewardPointService
{
    Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryEntryId);
}

public class GiftCardService(IRepository<GiftCardUsageHistory> giftCardUsageHistoryRepository) : IGiftCardService
{
    public virtual async Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order)
        => await giftCardUsageHistoryRepository.GetAllAsync(query => query.Where(history => history.UsedWithOrderId == order.Id));
}

public class RewardPointService(IRepository<RewardPointsHistory> rewardPointsHistoryRepository) : IRewardPointService
{
    public virtual async Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryEntryId)
        => rewardPointsHistoryEntryId > 0 ? await rewardPointsHistoryRepository.GetByIdAsync(rewardPointsHistoryEntryId) : null;
}
