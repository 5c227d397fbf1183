/*
 * Contract for per-order sync rows. It covers lookup by one or many order ids, creation on demand,
 * updates and timestamp touches, marking sent orders, and listing rows with tracking pending.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Services
{
    public interface IBillbeeOrderSyncService
    {
        Task<BillbeeOrderSync> GetByOrderIdAsync(int orderId);

        Task<IList<BillbeeOrderSync>> GetByOrderIdsAsync(int[] orderIds);

        /// <summary>
        /// Returns the row for the order, creating one if none exists; changedOnUtc is optional.
        /// </summary>
        Task<BillbeeOrderSync> GetOrCreateAsync(Order order, System.DateTime? changedOnUtc = null);

        Task TouchAsync(int orderId, int storeId);

        Task UpdateAsync(BillbeeOrderSync row);

        Task MarkSentAsync(IList<Order> orders);

        /// <summary>
        /// maxCount limits how many rows one call returns for the given store.
        /// </summary>
        Task<IList<BillbeeOrderSync>> GetTrackingPendingAsync(int storeId, int maxCount);
    }
}
