using System.Linq;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using LinqToDB;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Services;

/// <summary>
/// Billbee order sync service implementation
/// </summary>
public class BillbeeOrderSyncService : IBillbeeOrderSyncService
{
    #region Fields

    private readonly IRepository<BillbeeOrderSync> _orderSyncRepository;

    #endregion

    #region Ctor

    public BillbeeOrderSyncService(IRepository<BillbeeOrderSync> orderSyncRepository)
    {
        _orderSyncRepository = orderSyncRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the sync row for an order, or <c>null</c> if none exists yet
    /// </summary>
    public virtual async Task<BillbeeOrderSync> GetByOrderIdAsync(int orderId)
    {
        if (orderId == 0)
            return null;

        return await _orderSyncRepository.Table.FirstOrDefaultAsync(row => row.OrderId == orderId);
    }

    /// <summary>
    /// Gets sync rows for several orders at once
    /// </summary>
    public virtual async Task<IList<BillbeeOrderSync>> GetByOrderIdsAsync(int[] orderIds)
    {
        if (orderIds is null || orderIds.Length == 0)
            return new List<BillbeeOrderSync>();

        return await _orderSyncRepository.Table.Where(row => orderIds.Contains(row.OrderId)).ToListAsync();
    }

    /// <summary>
    /// Gets the sync row for an order, creating it on demand; a newly created row starts out dirty so
    /// that the next outgoing poll cycle picks it up
    /// </summary>
    public virtual async Task<BillbeeOrderSync> GetOrCreateAsync(Order order, DateTime? changedOnUtc = null)
    {
        ArgumentNullException.ThrowIfNull(order);

        var row = await GetByOrderIdAsync(order.Id);
        if (row is not null)
            return row;

        row = new BillbeeOrderSync
        {
            OrderId = order.Id,
            StoreId = order.StoreId,
            //a newly created row is a change in its own right, it must be exported - fall back to the
            //order's creation timestamp if the caller had nothing specific in mind
            ChangedOnUtc = changedOnUtc ?? order.CreatedOnUtc,
            CreatedOnUtc = DateTime.UtcNow
        };

        //if the insert fails (e.g. a concurrent insert for the same order won), reload the row
        try
        {
            await _orderSyncRepository.InsertAsync(row, false);
        }
        catch
        {
            row = await GetByOrderIdAsync(order.Id) ?? throw new NopException(
                $"Sync row for order {order.Id} could neither be created nor be loaded afterwards");
        }

        return row;
    }

    /// <summary>
    /// Marks a sync row as dirty by setting its change timestamp, so the outgoing poll picks it up
    /// again, creating the row first if needed
    /// </summary>
    public virtual async Task TouchAsync(int orderId, int storeId)
    {
        if (orderId == 0)
            return;

        var utcNow = DateTime.UtcNow;

        //a single conditional update is the touch; if the update matched no row, create it now
        var updated = await _orderSyncRepository.Table
            .Where(row => row.OrderId == orderId)
            .Set(row => row.ChangedOnUtc, utcNow)
            .UpdateAsync();

        if (updated > 0)
            return;

        try
        {
            await _orderSyncRepository.InsertAsync(new BillbeeOrderSync
            {
                OrderId = orderId,
                StoreId = storeId,
                ChangedOnUtc = utcNow,
                CreatedOnUtc = utcNow
            }, false);
        }
        catch
        {
            //the insert failed, bump the row like the update branch would have done; if there is still
            //no row, the insert error stands
            var retried = await _orderSyncRepository.Table
                .Where(row => row.OrderId == orderId)
                .Set(row => row.ChangedOnUtc, utcNow)
                .UpdateAsync();

            if (retried == 0)
                throw;
        }
    }

    /// <summary>
    /// Updates an existing sync row
    /// </summary>
    public virtual async Task UpdateAsync(BillbeeOrderSync row)
    {
        ArgumentNullException.ThrowIfNull(row);
        //a single conditional set on every mutable column, so a concurrent touch's ChangedOnUtc is never
        //clobbered by a callback's status row write
        await _orderSyncRepository.Table
            .Where(syncRow => syncRow.Id == row.Id)
            .Set(syncRow => syncRow.AcknowledgedOnUtc, row.AcknowledgedOnUtc)
            .Set(syncRow => syncRow.BillbeeStateId, row.BillbeeStateId)
            .Set(syncRow => syncRow.BillbeeStateName, row.BillbeeStateName)
            .Set(syncRow => syncRow.BillbeeStateOnUtc, row.BillbeeStateOnUtc)
            .Set(syncRow => syncRow.TrackingNumber, row.TrackingNumber)
            .Set(syncRow => syncRow.ShippingCarrier, row.ShippingCarrier)
            .Set(syncRow => syncRow.TrackingUrl, row.TrackingUrl)
            .Set(syncRow => syncRow.TrackingPending, row.TrackingPending)
            .Set(syncRow => syncRow.TrackingPendingSinceUtc, row.TrackingPendingSinceUtc)
            .Set(syncRow => syncRow.LastError, row.LastError)
            .Set(syncRow => syncRow.LastErrorOnUtc, row.LastErrorOnUtc)
            .UpdateAsync();
    }

    /// <summary>
    /// Marks a set of sync rows as exported, creating rows for orders that never had one
    /// </summary>
    public virtual async Task MarkSentAsync(IList<Order> orders)
    {
        if (orders is null || orders.Count == 0)
            return;

        var utcNow = DateTime.UtcNow;
        var orderIds = orders.Select(order => order.Id).ToArray();
        var existingIds = (await _orderSyncRepository.Table
                .Where(row => orderIds.Contains(row.OrderId))
                .Select(row => row.OrderId)
                .ToListAsync())
            .ToHashSet();

        //a single conditional set per row, so a concurrent touch's ChangedOnUtc is never clobbered
        foreach (var orderId in orderIds.Where(existingIds.Contains))
            await _orderSyncRepository.Table
                .Where(row => row.OrderId == orderId)
                .Set(row => row.FirstSentOnUtc, row => row.FirstSentOnUtc ?? utcNow)
                .Set(row => row.LastSentOnUtc, utcNow)
                .Set(row => row.SentCount, row => row.SentCount + 1)
                .UpdateAsync();

        //rows that did not exist before are created as sent, not changed; a later change to that specific
        //order re-dirties its row again, setting the actual change timestamp then
        foreach (var order in orders.Where(order => !existingIds.Contains(order.Id)))
            await _orderSyncRepository.InsertAsync(new BillbeeOrderSync
            {
                OrderId = order.Id,
                StoreId = order.StoreId,
                FirstSentOnUtc = utcNow,
                LastSentOnUtc = utcNow,
                SentCount = 1,
                //ChangedOnUtc is the order's creation time, as for rows created on demand
                ChangedOnUtc = order.CreatedOnUtc,
                CreatedOnUtc = utcNow
            }, false);
    }

    /// <summary>
    /// Gets up to <paramref name="maxCount"/> orders with a pending tracking export, oldest first, so
    /// the incoming pass drains the queue in order
    /// </summary>
    public virtual async Task<IList<BillbeeOrderSync>> GetTrackingPendingAsync(int storeId, int maxCount)
    {
        return await _orderSyncRepository.Table
            .Where(row => row.TrackingPending && row.StoreId == storeId)
            .OrderBy(row => row.TrackingPendingSinceUtc)
            .Take(maxCount)
            .ToListAsync();
    }

    #endregion
}
