/*
 * Turns order and shipment changes into Billbee staging touches for the affected order. Each of
 * the four event handlers ignores events that have no entity and passes an order id and a store id
 * to one shared helper. Shipment events pass store 0, so the helper reads the store from the
 * order. The helper honours a per-request suppression flag and the per-store Enabled setting. It
 * catches exceptions from its lookup, settings and touch steps instead of rethrowing them.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BillbeeIntegration.Infrastructure;
using MelveVo.Plugin.Misc.BillbeeIntegration.Logger;
using MelveVo.Plugin.Misc.BillbeeIntegration.Services;
using Nop.Core.Events;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.BillbeeIntegration;

/// <summary>
/// Catches Order and Shipment events and touches Billbee staging only.
/// </summary>
public class OrderEventConsumer : IConsumer<EntityUpdatedEvent<Order>>,
    IConsumer<EntityInsertedEvent<Shipment>>,
    IConsumer<EntityUpdatedEvent<Shipment>>,
    IConsumer<EntityDeletedEvent<Shipment>>
{
    private readonly BillbeeRequestState _requestState;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IBillbeeOrderSyncService _orderSyncService;
    private readonly IOrderService _orderService;
    private readonly ISettingService _settingService;

    public OrderEventConsumer(
        BillbeeRequestState requestState,
        ZENDATRALogger zendatraLogger,
        IBillbeeOrderSyncService orderSyncService,
        IOrderService orderService,
        ISettingService settingService)
    {
        _requestState = requestState;
        _zendatraLogger = zendatraLogger;
        _orderSyncService = orderSyncService;
        _orderService = orderService;
        _settingService = settingService;
    }

    /// <summary>
    /// A store id of 0 means the store is unknown, so the order is loaded to find it. A missing
    /// order ends the call without staging.
    /// </summary>
    private async Task TouchStagingAsync(int orderId, int storeId)
    {
        // While the shared request state asks to suppress tracking, no event in that request
        // stages anything.
        if (_requestState.SuppressChangeTracking)
            return;
        if (orderId == 0)
            return;

        // Starts false, so an exception thrown before the settings load, such as one from the
        // order lookup, is never logged.
        var showDebugInfo = false;
        try
        {
            if (storeId == 0)
            {
                var order = await _orderService.GetOrderByIdAsync(orderId);
                if (order is null)
                    return;
                storeId = order.StoreId;
            }

            // Settings are read for the resolved store, so staging can be enabled for one store
            // and off for another.
            var settings = await _settingService.LoadSettingAsync<BillbeeIntegrationSettings>(storeId);
            showDebugInfo = settings.showDebugInfo;
            if (!settings.Enabled)
                return;
            await _orderSyncService.TouchAsync(orderId, storeId);
        }
        catch (Exception ex)
        {
            // The exception is only written to the plugin log when debug output is on for that
            // store.
            if (showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"Billbee staging error for order {orderId}: {ex.Message}");
        }
    }

    public async Task HandleEventAsync(EntityUpdatedEvent<Order> eventMessage)
    {
        if (eventMessage?.Entity is null)
            return;
        await TouchStagingAsync(eventMessage.Entity.Id, eventMessage.Entity.StoreId);
    }

    public async Task HandleEventAsync(EntityInsertedEvent<Shipment> eventMessage)
    {
        if (eventMessage?.Entity is null)
            return;
        // Only the order id is passed on, and store 0 leaves the store lookup to the helper.
        await TouchStagingAsync(eventMessage.Entity.OrderId, 0);
    }

    public async Task HandleEventAsync(EntityUpdatedEvent<Shipment> eventMessage)
    {
        if (eventMessage?.Entity is null)
            return;
        await TouchStagingAsync(eventMessage.Entity.OrderId, 0);
    }

    public async Task HandleEventAsync(EntityDeletedEvent<Shipment> eventMessage)
    {
        if (eventMessage?.Entity is null)
            return;
        await TouchStagingAsync(eventMessage.Entity.OrderId, 0);
    }
}
