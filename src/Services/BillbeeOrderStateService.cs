/*
 * Handles Billbee callbacks that acknowledge an order or push a Billbee order state, and retries
 * tracking number lookups that were left pending. Both public callback methods resolve the order
 * from the request parameters. They then do their work inside a per-order lock that also switches
 * off change tracking on the shared request state, and record progress on the order's sync row.
 * SetOrderStateAsync turns the state id into a configured action; the shipped and delivered
 * actions go through MarkAsShippedAsync, which may query the Billbee REST API for a tracking
 * number. When no number is found the row is flagged pending, and ProcessPendingTrackingAsync
 * retries such rows in capped batches until they resolve or expire.
 */
using System.Globalization;
using System.Text;
using MelveVo.Plugin.Misc.BillbeeIntegration.Api;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using MelveVo.Plugin.Misc.BillbeeIntegration.Infrastructure;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Services;

/// <summary>
/// Coordinates Billbee order acknowledgement, order state mapping and shipment handling.
/// </summary>
public class BillbeeOrderStateService(
    BillbeeOrderBuilder orderBuilder,
    BillbeeRequestState requestState,
    BillbeeRestClient restClient,
    IBillbeeLogService logService,
    IBillbeeOrderSyncService orderSyncService,
    ILocalizationService localizationService,
    ILocker locker,
    ILogger logger,
    IOrderProcessingService orderProcessingService,
    IOrderService orderService,
    IProductService productService,
    ISettingService settingService,
    IShipmentService shipmentService,
    IStoreService storeService,
    LocalizationSettings localizationSettings) : IBillbeeOrderStateService
{
    #region Fields

    private readonly BillbeeOrderBuilder _orderBuilder = orderBuilder;
    /// <summary>
    /// Per-request state shared with other code; RunLockedAsync sets SuppressChangeTracking on it
    /// for the length of each locked action.
    /// </summary>
    private readonly BillbeeRequestState _requestState = requestState;
    private readonly BillbeeRestClient _restClient = restClient;
    private readonly IBillbeeLogService _logService = logService;
    private readonly IBillbeeOrderSyncService _orderSyncService = orderSyncService;
    private readonly ILocalizationService _localizationService = localizationService;
    /// <summary>
    /// Used with keys built from OrderLockPrefix plus the order id, so only work on the same order
    /// is serialized.
    /// </summary>
    private readonly ILocker _locker = locker;
    private readonly ILogger _logger = logger;
    private readonly IOrderProcessingService _orderProcessingService = orderProcessingService;
    private readonly IOrderService _orderService = orderService;
    private readonly IProductService _productService = productService;
    private readonly ISettingService _settingService = settingService;
    private readonly IShipmentService _shipmentService = shipmentService;
    private readonly IStoreService _storeService = storeService;
    private readonly LocalizationSettings _localizationSettings = localizationSettings;

    #endregion

    #region Methods

    /// <summary>
    /// Gets the localized language resource configured as default admin language.
    /// </summary>
    protected virtual async Task<string> GetResourceAsync(string key)
        => _localizationSettings.DefaultAdminLanguageId > 0
            ? await _localizationService.GetResourceAsync(
                $"{BillbeeIntegrationDefaults.ResourcePrefix}{key}",
                _localizationSettings.DefaultAdminLanguageId,
                returnEmptyIfNotFound: true)
            : await _localizationService.GetResourceAsync($"{BillbeeIntegrationDefaults.ResourcePrefix}{key}");
    
    /// <summary>
    /// Writes an order note that records the processed Billbee state or an ignored state action.
    /// </summary>
    protected virtual async Task AddOrderNoteAsync(int orderId, string note)
        => await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = orderId,
            Note = note,
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });

    /// <summary>
    /// Records an ignored state action together with the technical reason.
    /// </summary>
    protected virtual async Task AddIgnoredNoteAsync(int orderId, string stateName, string reason)
        => await AddOrderNoteAsync(orderId,
            string.Format(await GetResourceAsync("IgnoredState"), stateName, reason));
    
    /// <summary>
    /// Runs an action while the same order is not processed in parallel.
    /// </summary>
    protected virtual async Task<bool> RunLockedAsync(int orderId, Func<Task> action)
        => await _locker.PerformActionWithLockAsync(
            BillbeeIntegrationDefaults.OrderLockPrefix + orderId.ToString(CultureInfo.InvariantCulture),
            BillbeeIntegrationDefaults.LockTime,
            async () =>
            {
                //changes made by the integration are not tracked
                var suppress = _requestState.SuppressChangeTracking;
                // The previous flag value was captured first, so the finally block restores it
                // instead of forcing false; an outer caller that had already suppressed tracking
                // stays suppressed.
                _requestState.SuppressChangeTracking = true;
                try
                {
                    // The lambda result tells the caller whether the action ran; the methods below
                    // treat false as "lock not acquired" and build their fallback result from it.
                    await action();
                }
                finally
                {
                    // Restored in finally, so an exception thrown by the action cannot leave
                    // change tracking switched off for the rest of the request.
                    _requestState.SuppressChangeTracking = suppress;
                }
            });

    /// <summary>
    /// Selects the warehouse that should be used for the package entry.
    /// </summary>
    protected virtual async Task<int> GetWarehouseIdAsync(Product product)
    {
        // Without stock management or without multiple warehouses, the product's single
        // WarehouseId is used as it is.
        if (product.ManageInventoryMethod != ManageInventoryMethod.ManageStock || !product.UseMultipleWarehouses)
            return product.WarehouseId;

        // Picks the inventory record with the highest reserved quantity. For example, records
        // reserving 2 at warehouse 3 and 5 at warehouse 7 give warehouse 7. Ties keep the first
        // record in the returned order.
        var inventory = (await _productService.GetAllProductWarehouseInventoryRecordsAsync(product.Id))
            .OrderByDescending(inventory => inventory.ReservedQuantity)
            .FirstOrDefault();

        // A product with no warehouse inventory records falls back to its own WarehouseId.
        return inventory?.WarehouseId ?? product.WarehouseId;
    }
    
    /// <summary>
    /// Splits the order into package entries and marks package entries that are not shipped yet as shipped.
    /// </summary>
    protected virtual async Task<int> ShipRemainingAsync(Order order, string trackingNumber, string carrier,
        string trackingUrl, bool notifyCustomer)
    {
        // One planned entry per order item that still has unshipped quantity; all of them go into
        // a single new shipment.
        var plannedItems = new List<(int orderItemId, int quantity, int warehouseId, decimal weight)>();
        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
        foreach (var orderItem in orderItems)
        {
            // Missing products and products that are not ship-enabled are skipped, so they never
            // appear in a shipment.
            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
            if (product is null || !product.IsShipEnabled)
                continue;
            
            // The quantity that can still be added to a shipment; for example, 5 ordered with 2
            // already in shipments leaves 3, and 0 means the item is fully covered.
            var remaining = await _orderService.GetTotalNumberOfItemsCanBeAddedToShipmentAsync(orderItem);
            if (remaining <= 0)
                continue;

            // The weight is the per-item weight times the remaining quantity, with a missing
            // ItemWeight counted as zero; for example, 0.5 × 3 gives 1.5.
            plannedItems.Add((
                orderItem.Id,
                remaining,
                await GetWarehouseIdAsync(product),
                orderItem.ItemWeight.GetValueOrDefault() * remaining));
        }
        
        //items that are not in a shipment yet are put into one new shipment
        if (plannedItems.Any())
        {
            // Carrier and tracking URL are kept only in the admin comment, joined with "; ". When
            // both are blank the comment stays null.
            var carrierDetails = new List<string>();
            if (!string.IsNullOrWhiteSpace(carrier))
                carrierDetails.Add($"Carrier: {carrier.Trim()}");
            
            if (!string.IsNullOrWhiteSpace(trackingUrl))
                carrierDetails.Add($"Tracking URL: {trackingUrl.Trim()}");

            // The request's tracking number is set directly on the new shipment; it may be null or
            // empty.
            var shipment = new Shipment
            {
                OrderId = order.Id,
                TrackingNumber = trackingNumber,
                TotalWeight = plannedItems.Sum(item => item.weight),
                AdminComment = carrierDetails.Any()
                    ? $"Billbee: {string.Join("; ", carrierDetails)}"
                    : null,
                CreatedOnUtc = DateTime.UtcNow
            };

            // The shipment is inserted before its items so that shipment.Id is assigned and the
            // items can reference it.
            await _shipmentService.InsertShipmentAsync(shipment);

            foreach (var (orderItemId, quantity, warehouseId, weight) in plannedItems)
                await _shipmentService.InsertShipmentItemAsync(new ShipmentItem
                {
                    ShipmentId = shipment.Id,
                    OrderItemId = orderItemId,
                    Quantity = quantity,
                    WarehouseId = warehouseId
                });

            await AddOrderNoteAsync(order.Id,
                string.Format(await GetResourceAsync("State.ShipmentCreated"), shipment.Id));
        }
        
        // Counts both the shipment just created and older shipments that were still waiting to be
        // shipped.
        var shipped = 0;
        // Reloaded after the insert so that the new shipment is included together with earlier
        // unprocessed ones.
        var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);
        // Pickup orders are tested on ReadyForPickupDateUtc and other orders on ShippedDateUtc, so
        // shipments already handled are not handled twice.
        foreach (var shipment in shipments.Where(item => order.PickupInStore
                     ? item.ReadyForPickupDateUtc is null
                     : item.ShippedDateUtc is null))
        {
            // Fills in only a blank tracking number; a number already stored on an older shipment
            // is kept.
            if (string.IsNullOrWhiteSpace(shipment.TrackingNumber) && !string.IsNullOrWhiteSpace(trackingNumber))
            {
                shipment.TrackingNumber = trackingNumber;
                await _shipmentService.UpdateShipmentAsync(shipment);
            }

            // The nopCommerce order processing call sets the shipment dates, updates the order
            // shipping status and sends the customer notification when notifyCustomer is true.
            if (order.PickupInStore)
                await _orderProcessingService.ReadyForPickupAsync(shipment, notifyCustomer);
            else
                await _orderProcessingService.ShipAsync(shipment, notifyCustomer);
            
            shipped++;
        }
        
        // Zero means there was nothing left to ship; MarkAsShippedAsync uses this to decide
        // whether to assign the tracking number to an existing shipment.
        return shipped;
    }

    /// <summary>
    /// Stores the Billbee tracking number on an existing shipment without starting shipment notifications again.
    /// </summary>
    protected virtual async Task<bool> ApplyTrackingNumberAsync(Order order, string trackingNumber, string carrier)
    {
        // A blank number changes nothing and reports false.
        if (string.IsNullOrWhiteSpace(trackingNumber))
            return false;

        var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);
        // When any shipment already carries this number (compared case-insensitively against the
        // trimmed stored value), nothing is written, so repeated callbacks do not add duplicate
        // notes.
        if (shipments.Any(shipment =>
                trackingNumber.Equals(shipment.TrackingNumber?.Trim(), StringComparison.InvariantCultureIgnoreCase)))
            return false;

        // The target is the newest shipment without a tracking number: latest CreatedOnUtc first,
        // with the higher Id breaking ties.
        var target = shipments.Where(shipment => string.IsNullOrWhiteSpace(shipment.TrackingNumber))
            .OrderByDescending(shipment => shipment.CreatedOnUtc)
            .ThenByDescending(shipment => shipment.Id)
            .FirstOrDefault();
        // No shipments, or every shipment already has a different number, gives false.
        if (target is null)
            return false;

        // Only the shipment record is updated; ShipAsync is not called again, so no shipment
        // notification is sent a second time.
        target.TrackingNumber = trackingNumber.Trim();
        await _shipmentService.UpdateShipmentAsync(target);
        // A blank carrier is written as "-" in the note.
        await AddOrderNoteAsync(order.Id,
            string.Format(await GetResourceAsync("Tracking.Assigned"), target.TrackingNumber,
                string.IsNullOrWhiteSpace(carrier) ? "-" : carrier.Trim()));
        return true;
    }

    /// <summary>
    /// Shifts order and shipment entries to the shipped or delivered state in the correct order.
    /// </summary>
    protected virtual async Task<string> MarkAsShippedAsync(Order order, BillbeeOrderSync row,
        BillbeeIntegrationSettings settings, string stateName, string trackingNumber, string carrier,
        string trackingUrl, bool deliver)
    {
        // Delivered orders are left untouched; an ignored note is written and a result text is
        // returned in place of any action.
        if (order.ShippingStatus == ShippingStatus.Delivered)
        {
            await AddIgnoredNoteAsync(order.Id, stateName,
                await GetResourceAsync("Reason.ShippingStatusDelivered"));
            return await GetResourceAsync("ApplyResult.AlreadyDelivered");
        }

        // Cancelled orders are also skipped with an ignored note.
        if (order.OrderStatus is OrderStatus.Cancelled)
        {
            await AddIgnoredNoteAsync(order.Id, stateName,
                await GetResourceAsync("Reason.OrderStatusClosed"));
            return await GetResourceAsync("ApplyResult.ClosedOrder");
        }

        var text = new StringBuilder();
        // The shipped notification is sent only for the ship action; for the deliver action the
        // shipping step stays silent and only the delivered notification below may go out.
        var shipped = await ShipRemainingAsync(order, trackingNumber, carrier, trackingUrl, !deliver && settings.NotifyCustomerShipped);
        text.Append($"{shipped} {await GetResourceAsync("ApplyResult.ShipmentsMarkedShipped")}");

        // The short-circuit means an existing shipment gets the number only when nothing was
        // shipped now; otherwise ShipRemainingAsync has already put the number on the new or
        // pending shipments.
        var trackingAssigned = shipped == 0 && await ApplyTrackingNumberAsync(order, trackingNumber, carrier);
        if (trackingAssigned)
            text.Append(await GetResourceAsync("ApplyResult.TrackingApplied"));

        // Delivery runs after shipping, so shipments shipped a moment ago are delivered in the
        // same call.
        if (deliver)
        {
            var delivered = 0;
            // Only shipments already shipped (or ready for pickup, for pickup orders) and not yet
            // delivered are delivered.
            foreach (var shipment in (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id))
                     .Where(item => order.PickupInStore
                         ? item.ReadyForPickupDateUtc is not null
                         : item.ShippedDateUtc is not null)
                     .Where(item => item.DeliveryDateUtc is null))
            {
                await _orderProcessingService.DeliverAsync(shipment, settings.NotifyCustomerDelivered);
                delivered++;
            }
            
            // The result reads, for example, "2 <shipped text>; 2 <delivered text>" when both
            // counts are 2.
            text.Append($"; {delivered} {await GetResourceAsync("ApplyResult.ShipmentsMarkedDelivered")}");
        }
        else if (string.IsNullOrWhiteSpace(trackingNumber) && string.IsNullOrWhiteSpace(row.TrackingNumber)
                 && settings.UseRestTrackingLookup && BillbeeRestClient.IsConfigured(settings))
            //Billbee tracking number sometimes appears with a delay after shipment entry
            if (await _restClient.FindTrackingAsync(settings, order, true) is { Success: true } lookup
                && !string.IsNullOrWhiteSpace(lookup.TrackingNumber))
            {
                // This lookup only runs when neither the request nor the sync row has a tracking
                // number, the action is ship rather than deliver, and the REST lookup is
                // configured.
                await ApplyTrackingNumberAsync(order, lookup.TrackingNumber, lookup.Carrier);
                // The row receives the trimmed number with the same length limits as
                // SetOrderStateAsync (200, 100 and 1000); these row changes are saved by the
                // caller after its switch.
                row.TrackingNumber = CommonHelper.EnsureMaximumLength(lookup.TrackingNumber.Trim(), 200);
                row.ShippingCarrier = CommonHelper.EnsureMaximumLength(lookup.Carrier, 100);
                row.TrackingUrl = CommonHelper.EnsureMaximumLength(lookup.TrackingUrl, 1000);
                // A found number ends the pending state, so ProcessPendingTrackingAsync will not
                // retry this order.
                row.TrackingPending = false;
                row.TrackingPendingSinceUtc = null;
                text.Append(await GetResourceAsync("ApplyResult.TrackingLookupApplied"));
            }
            else
            {
                // Reached when the lookup fails or returns no number; the row is flagged so the
                // background retry picks it up.
                row.TrackingPending = true;
                // ??= keeps the first pending time, so the expiry in ProcessPendingTrackingAsync
                // counts from the first miss rather than from the latest attempt.
                row.TrackingPendingSinceUtc ??= DateTime.UtcNow;
                text.Append(await GetResourceAsync("ApplyResult.TrackingPending"));
            }
        
        return text.ToString();
    }
    
    #endregion

    #region Methods

    /// <summary>
    /// Adds a new order note with the Billbee acknowledgement.
    /// </summary>
    public virtual async Task<BillbeeActionResult> AckOrderAsync(Store store, BillbeeIntegrationSettings settings,
        Func<string, string> getParameter)
    {
        // A missing or blank orderid is answered with 400 before any lookup.
        var orderIdText = getParameter(BillbeeIntegrationDefaults.UrlParams.OrderId);
        if (string.IsNullOrWhiteSpace(orderIdText))
            return BillbeeActionResult.Error(400, "orderid parameter is missing.", BillbeeLogLevel.Warning);

        // The raw orderid text is resolved against the store and settings; a null result is
        // answered with 404 below.
        var order = await _orderBuilder.FindOrderAsync(store, settings, orderIdText);
        if (order is null)
        {
            var notFound = BillbeeActionResult.Error(404, "Acknowledged order is not found.",
                BillbeeLogLevel.Warning);
            notFound.Summary = $"ackorder orderid: {orderIdText}";
            return notFound;
        }

        // Set only inside the locked action; the lock fallback below guarantees it is not null
        // afterwards.
        BillbeeActionResult result = null;
        if (!await RunLockedAsync(order.Id, async () =>
            {
                var row = await _orderSyncService.GetOrCreateAsync(order);
                // Acknowledgement is idempotent: a second call changes nothing and writes no
                // second note.
                if (row.AcknowledgedOnUtc != null)
                {
                    result = BillbeeActionResult.Ok("ackorder", "acknowledged: already");
                    return;
                }

                // The timestamp is saved even in test mode, so a repeated test-mode call also
                // reports "already".
                row.AcknowledgedOnUtc = DateTime.UtcNow;
                await _orderSyncService.UpdateAsync(row);
                
                if (settings.TestMode)
                {
                    result = BillbeeActionResult.Ok("ackorder", "Test mode: acknowledgement was not written into the order");
                    return;
                }

                // The acknowledgement note is written only when the AcknowledgeOrderNote setting
                // is on.
                if (settings.AcknowledgeOrderNote)
                    await AddOrderNoteAsync(order.Id, await GetResourceAsync("AckOrderNote"));

                result = BillbeeActionResult.Ok("ackorder", "Order was acknowledged");
            }))
        {
            // When RunLockedAsync returns false the action did not run, so the result is replaced
            // with a 500 warning; this also ensures result is set before OrderId is assigned
            // below.
            result = BillbeeActionResult.Error(500, "Order was acknowledged, but the order was not found anymore.",
                BillbeeLogLevel.Warning);
        }

        result.OrderId = order.Id;
        result.Summary = $"ackorder orderid: {orderIdText}";
        return result;
    }

    /// <summary>
    /// Changes order or shipment state based on the Billbee state mapping.
    /// </summary>
    public virtual async Task<BillbeeActionResult> SetOrderStateAsync(Store store, BillbeeIntegrationSettings settings,
        Func<string, string> getParameter)
    {
        var orderIdText = getParameter(BillbeeIntegrationDefaults.UrlParams.OrderId);
        if (string.IsNullOrWhiteSpace(orderIdText))
            return BillbeeActionResult.Error(400, "orderid parameter is missing.", BillbeeLogLevel.Warning);
        
        // The state id must parse as a positive invariant-culture integer; "0", "-3", "abc" or a
        // missing value give 400.
        if (!int.TryParse(getParameter(BillbeeIntegrationDefaults.UrlParams.StateId)?.Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var stateId) || stateId <= 0)
            return BillbeeActionResult.Error(400, "stateid parameter is missing or invalid.",
                BillbeeLogLevel.Warning);

        var order = await _orderBuilder.FindOrderAsync(store, settings, orderIdText);
        if (order is null)
        {
            var notFound = BillbeeActionResult.Error(404, "Order is not found.", BillbeeLogLevel.Warning);
            notFound.Summary = $"orderid: {orderIdText}, stateid: {stateId}";
            return notFound;
        }
        
        // Name lookup order: the StateName parameter, then StateIdOnly, and if that is still blank
        // or purely numeric, the localized BillbeeOrderState name when the id is defined, else the
        // id itself. For example, an undefined id 42 with no name becomes "42".
        var stateName = getParameter(BillbeeIntegrationDefaults.UrlParams.StateName)?.Trim();
        if (string.IsNullOrWhiteSpace(stateName))
            stateName = getParameter(BillbeeIntegrationDefaults.UrlParams.StateIdOnly)?.Trim();
        if (string.IsNullOrWhiteSpace(stateName) || int.TryParse(stateName, out _))
            stateName = Enum.IsDefined(typeof(BillbeeOrderState), stateId)
                ? await _localizationService.GetLocalizedEnumAsync((BillbeeOrderState)stateId)
                : stateId.ToString(CultureInfo.InvariantCulture);

        // The state name is capped at 100 characters, and the tracking fields below at 200, 100
        // and 1000, to match what the sync row stores.
        stateName = CommonHelper.EnsureMaximumLength(stateName, 100);
        var comment = getParameter(BillbeeIntegrationDefaults.UrlParams.Comment)?.Trim();
        var trackingNumber = CommonHelper.EnsureMaximumLength(
            getParameter(BillbeeIntegrationDefaults.UrlParams.TrackingNumber)?.Trim(), 200);
        var carrier = CommonHelper.EnsureMaximumLength(getParameter(BillbeeIntegrationDefaults.UrlParams.Carrier)?.Trim(), 100);
        var trackingUrl = CommonHelper.EnsureMaximumLength(
            getParameter(BillbeeIntegrationDefaults.UrlParams.TrackingUrl)?.Trim(), 1000);
        
        // Built before the lock and attached to every result, including the lock-failure one;
        // tracking and carrier appear only when present.
        var summary = $"orderid: {order.Id}, stateid: {stateId}, status: {stateName}"
                      + (string.IsNullOrEmpty(trackingNumber) ? string.Empty : $", tracking: {trackingNumber}")
                      + (string.IsNullOrEmpty(carrier) ? string.Empty : $", carrier: {carrier}");

        BillbeeActionResult result = null;
        // Everything that reads or writes the order or its sync row happens inside the per-order
        // lock.
        if (!await RunLockedAsync(order.Id, async () =>
            {
                //refresh the order inside the lock to avoid race conditions
                var lockedOrder = await _orderService.GetOrderByIdAsync(order.Id) ?? order;
                // The reloaded order is used from here on; if the reload returns null the order
                // found earlier is used instead.
                var row = await _orderSyncService.GetOrCreateAsync(lockedOrder);

                // Duplicate callback check: same state id, and either no tracking number in the
                // request or the same number as stored (case-insensitive, a null stored number
                // counts as empty). For example, state 4 with "ABC" and then "abc" is skipped,
                // while "XYZ" is processed again.
                if (row.BillbeeStateId == stateId
                    && (string.IsNullOrEmpty(trackingNumber)
                        || string.Equals(row.TrackingNumber ?? string.Empty, trackingNumber,
                            StringComparison.InvariantCultureIgnoreCase)))
                {
                    result = BillbeeActionResult.Ok("setorderstate", $"state already set: {stateName}");
                    return;
                }

                //stores the received Billbee state and, when given, the tracking data on the sync row
                void ApplyBillbeeData()
                {
                    // The state fields are always overwritten, but the tracking fields only when
                    // the request carries a number, so a number stored earlier is not wiped by a
                    // callback without one.
                    row.BillbeeStateId = stateId;
                    row.BillbeeStateName = stateName;
                    row.BillbeeStateOnUtc = DateTime.UtcNow;
                    if (string.IsNullOrEmpty(trackingNumber))
                        return;

                    row.TrackingNumber = trackingNumber;
                    row.ShippingCarrier = carrier;
                    row.TrackingUrl = trackingUrl;
                    row.TrackingPending = false;
                    row.TrackingPendingSinceUtc = null;
                }

                // With mapping disabled the state is only recorded on the row; no note is written
                // and no order action runs.
                if (!settings.ApplyOrderStates)
                {
                    ApplyBillbeeData();
                    await _orderSyncService.UpdateAsync(row);
                    result = BillbeeActionResult.Ok("setorderstate",
                        $"state mapping is disabled, mapped status name remains: {stateName}");
                    return;
                }

                // Test mode records the state and writes a note, but runs no order action.
                if (settings.TestMode)
                {
                    ApplyBillbeeData();
                    await _orderSyncService.UpdateAsync(row);
                    await AddOrderNoteAsync(lockedOrder.Id,
                        string.Format(await GetResourceAsync("TestModeState"), stateName));
                    result = BillbeeActionResult.Ok("setorderstate",
                        $"Test mode: state \"{stateName}\" was recorded, but no NopCommerce action was executed");
                    return;
                }

                // The configured action for this state id decides what happens; any action without
                // its own case only records the state.
                var action = BillbeeMappingHelper.GetStateAction(stateId, settings);
                var logLevel = BillbeeLogLevel.Information;
                string actionText;
                // Exceptions from any action are caught so the row still receives the state and
                // the error text below.
                try
                {
                    switch (action)
                    {
                        case BillbeeStateAction.OrderNote:
                            actionText = "Order note only";
                            break;

                        case BillbeeStateAction.MarkAsPaid:
                            // CanMarkOrderAsPaid is checked first; when it refuses, the outcome is
                            // reported as text, not as an error.
                            if (_orderProcessingService.CanMarkOrderAsPaid(lockedOrder))
                            {
                                await _orderProcessingService.MarkOrderAsPaidAsync(lockedOrder);
                                actionText = "Order was marked as paid";
                            }
                            else
                                actionText = "Order cannot be marked as paid";

                            break;

                        case BillbeeStateAction.MarkAsShipped:
                            // false selects ship-only handling, which may flag the row as tracking
                            // pending.
                            actionText = await MarkAsShippedAsync(lockedOrder, row, settings, stateName,
                                trackingNumber, carrier, trackingUrl, false);
                            break;

                        case BillbeeStateAction.MarkAsDelivered:
                            // true also delivers the shipped shipments and skips the tracking
                            // lookup.
                            actionText = await MarkAsShippedAsync(lockedOrder, row, settings, stateName,
                                trackingNumber, carrier, trackingUrl, true);
                            break;

                        case BillbeeStateAction.Cancel:
                            // As with payment, a refused cancel is reported as text and not raised
                            // as an error.
                            if (_orderProcessingService.CanCancelOrder(lockedOrder))
                            {
                                await _orderProcessingService.CancelOrderAsync(lockedOrder,
                                    settings.NotifyCustomerCancelled);
                                actionText = "Order was cancelled";
                            }
                            else
                                actionText = "Order cannot be cancelled";

                            break;

                        default:
                            actionText = "State was mapped";
                            break;
                    }

                    // A successful action clears the error left by an earlier failed callback.
                    row.LastError = null;
                    row.LastErrorOnUtc = null;
                }
                catch (Exception exception)
                {
                    // The exception message goes into the result text, the row (capped at 2000
                    // characters), an ignored note and the system log; the Error level set here
                    // suppresses the workflow note below.
                    actionText = $"Action failed: {exception.Message}";
                    logLevel = BillbeeLogLevel.Error;
                    row.LastError = CommonHelper.EnsureMaximumLength(exception.Message, 2000);
                    row.LastErrorOnUtc = DateTime.UtcNow;
                    await AddIgnoredNoteAsync(lockedOrder.Id, stateName, exception.Message);
                    await _logger.ErrorAsync(
                        $"Billbee state change is skipped ({stateName}, {stateId}), order: {lockedOrder.Id}: {exception.Message}",
                        exception);
                }

                // Runs after the action whether it succeeded or failed, so a later callback with
                // the same state is treated as already set. It also saves the row changes made by
                // MarkAsShippedAsync; these do not clash, because its lookup only runs when the
                // request has no tracking number.
                ApplyBillbeeData();
                await _orderSyncService.UpdateAsync(row);

                //note-only states always write a note, other states only when notes are enabled and no error occurred
                if (action == BillbeeStateAction.OrderNote
                    || (settings.AddOrderNotes && logLevel != BillbeeLogLevel.Error))
                {
                    // The comment is prefixed with a space so it can be appended directly inside
                    // the WorkflowNote text.
                    var commentText = string.IsNullOrWhiteSpace(comment)
                        ? string.Empty
                        : $" {string.Format(await GetResourceAsync("StateComment"), comment)}";
                    await AddOrderNoteAsync(lockedOrder.Id,
                        string.Format(await GetResourceAsync("WorkflowNote"), stateName, stateId, commentText));
                }

                result = BillbeeActionResult.Ok("setorderstate",
                    $"state \"{stateName}\" ({stateId}) processed by \"{action}\": {actionText}");
                // After a failure the result is still Ok, but it carries the Error log level.
                result.LogLevel = logLevel;
            }))
        {
            // When the lock is not acquired, nothing was changed and a 500 warning is returned.
            result = BillbeeActionResult.Error(500,
                "Order state changed, but the order was not found anymore.", BillbeeLogLevel.Warning);
        }

        result.OrderId = order.Id;
        result.Summary = summary;
        return result;
    }

    /// <summary>
    /// Retries pending tracking number lookups and ends attempts after the configured timeout.
    /// </summary>
    public virtual async Task<int> ProcessPendingTrackingAsync()
    {
        var processed = 0;
        // Rows pending since before this moment expire; for example, with TrackingLookupHours at
        // 24, a row pending for 30 hours expires.
        var expiredBeforeUtc = DateTime.UtcNow.AddHours(-BillbeeIntegrationDefaults.TrackingLookupHours);
        var stores = await _storeService.GetAllStoresAsync();
        // Settings are loaded once per store and reused for the fallback decision and the lookups.
        var storeSettings = new Dictionary<int, BillbeeIntegrationSettings>();
        foreach (var store in stores)
            storeSettings[store.Id] = await _settingService.LoadSettingAsync<BillbeeIntegrationSettings>(store.Id);

        // The shared connection is the first enabled store setting with AllStoresInOneConnection
        // and a configured lookup.
        var sharedSettings = storeSettings.Values.FirstOrDefault(item => item.Enabled && item.AllStoresInOneConnection
                                                                         && UseLookup(item));

        foreach (var store in stores)
        {
            // The batch cap applies across all stores together, not per store.
            if (processed >= BillbeeIntegrationDefaults.TrackingLookupBatchSize)
                break;

            //stores without an own lookup configuration use the shared connection
            var settings = storeSettings[store.Id];
            // A store without its own lookup configuration borrows the shared settings when there
            // are any.
            if (!UseLookup(settings) && sharedSettings is not null)
                settings = sharedSettings;
            var useLookup = UseLookup(settings);

            // Asks only for the remaining capacity; for example, a batch size of 50 with 30
            // already processed requests 20.
            foreach (var row in await _orderSyncService.GetTrackingPendingAsync(store.Id, BillbeeIntegrationDefaults.TrackingLookupBatchSize - processed))
            {
                // Counted even when the order is missing or the lookup fails, so the return value
                // is rows visited, not rows resolved.
                processed++;
                var order = await _orderService.GetOrderByIdAsync(row.OrderId);
                // For missing or deleted orders pending is switched off and the row is saved
                // without taking the lock.
                if (order is null || order.Deleted)
                {
                    row.TrackingPending = false;
                    await _orderSyncService.UpdateAsync(row);
                    continue;
                }

                // The REST call is made outside the lock, so the order lock is not held during the
                // request; without a lookup configuration lookup is null and only expiry is
                // checked.
                var lookup = useLookup ? await _restClient.FindTrackingAsync(settings, order, false) : null;
                await RunLockedAsync(order.Id, async () =>
                {
                    // The row is reloaded inside the lock because a concurrent SetOrderStateAsync
                    // may already have resolved the pending state.
                    var current = await _orderSyncService.GetByOrderIdAsync(order.Id);
                    if (current is not { TrackingPending: true })
                        return;
                    
                    var applied = false;
                    if (lookup is { Success: true } && !string.IsNullOrWhiteSpace(lookup.TrackingNumber))
                    {
                        // The number goes onto the newest shipment without one, and the row
                        // receives the same capped values as in MarkAsShippedAsync.
                        await ApplyTrackingNumberAsync(order, lookup.TrackingNumber, lookup.Carrier);
                        applied = true;
                        current.TrackingNumber = CommonHelper.EnsureMaximumLength(lookup.TrackingNumber.Trim(), 200);
                        current.ShippingCarrier = CommonHelper.EnsureMaximumLength(lookup.Carrier, 100);
                        current.TrackingUrl = CommonHelper.EnsureMaximumLength(lookup.TrackingUrl, 1000);
                        current.TrackingPending = false;
                        current.TrackingPendingSinceUtc = null;
                    }
                    else if (lookup is { Success: false })
                    {
                        // A failed lookup records the error but leaves the row pending for the
                        // next run.
                        current.LastError = CommonHelper.EnsureMaximumLength(lookup.Error, 2000);
                        current.LastErrorOnUtc = DateTime.UtcNow;
                    }
                    
                    // A null pending time counts as DateTime.MinValue, so such a row expires on
                    // its first unresolved pass.
                    if (!applied && (current.TrackingPendingSinceUtc ?? DateTime.MinValue) < expiredBeforeUtc)
                    {
                        // Expired rows stop being retried, and a warning entry is written to the
                        // Billbee log.
                        current.TrackingPending = false;
                        await _logService.LogAsync(settings, order.StoreId,
                            BillbeeLogDirection.Outbound, "Tracking",
                            BillbeeLogLevel.Warning,
                            $"Tracking number of order {order.CustomOrderNumber} remained pending even after 24 hours. " +
                            "Tracking number is not received from Billbee.",
                            null, order.Id);
                    }

                    // Saved on every pass, so error and expiry changes are kept even when no
                    // number was found.
                    await _orderSyncService.UpdateAsync(current);
                });
            }
        }

        return processed;
    }

    /// <summary>
    /// Checks whether the Billbee API lookup is configured for given settings.
    /// </summary>
    internal static bool UseLookup(BillbeeIntegrationSettings storeSettings)
        => storeSettings.UseRestTrackingLookup && BillbeeRestClient.IsConfigured(storeSettings);
    
    #endregion
}
