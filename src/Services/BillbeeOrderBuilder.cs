/*
 * Selects store orders for export to Billbee, converts each one into a BillbeeOrder payload and
 * lists shipping profile names. SearchOrdersAsync loads candidates by creation date or by a recent
 * change in the sync table, then filters them in memory through Evaluate, which relies on
 * ParseOrderStatusIds. BuildOrderAsync builds the addresses, contact data, state (via
 * GetBillbeeState) and item lines, deriving tax rates with GetTaxRate. It can add adjustment lines
 * so that the lines plus shipping add up to the order total, and it returns any leftover
 * difference. No mutable state is shared: every call depends only on the injected services and the
 * settings passed in.
 */
using System.Globalization;
using System.Linq.Expressions;
using MelveVo.Plugin.Misc.BillbeeIntegration.Api;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Services;

public class BillbeeOrderBuilder
{
    private readonly IAddressService _addressService;
    private readonly ICountryService _countryService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly IGiftCardService _giftCardService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderService _orderService;
    private readonly IProductAttributeParser _productAttributeParser;
    private readonly IProductService _productService;
    /// <summary>
    /// Sync rows whose ChangedOnUtc lets SearchOrdersAsync return an order again after it was
    /// changed, even if it was created long before the search window.
    /// </summary>
    private readonly IRepository<Domain.BillbeeOrderSync> _orderSyncRepository;
    private readonly IRepository<Order> _orderRepository;
    private readonly IRewardPointService _rewardPointService;
    private readonly Nop.Services.Configuration.ISettingService _settingService;
    private readonly IShipmentService _shipmentService;
    private readonly IShippingMethodsService _shippingMethodsService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly IStoreService _storeService;

    /// <summary>
    /// Payment statuses that count as exportable when ExportUnpaidOrders is off. Refunded and
    /// partially refunded orders stay in, so refunds still reach the export.
    /// </summary>
    private static readonly int[] ExportPaymentStatusIds =
    [
        (int)PaymentStatus.Authorized,
        (int)PaymentStatus.Paid,
        (int)PaymentStatus.PartiallyRefunded,
        (int)PaymentStatus.Refunded
    ];

    public BillbeeOrderBuilder(
        IAddressService addressService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IGiftCardService giftCardService,
        ILocalizationService localizationService,
        IOrderService orderService,
        IProductAttributeParser productAttributeParser,
        IProductService productService,
        IRepository<Domain.BillbeeOrderSync> orderSyncRepository,
        IRepository<Order> orderRepository,
        IRewardPointService rewardPointService,
        Nop.Services.Configuration.ISettingService settingService,
        IShipmentService shipmentService,
        IShippingMethodsService shippingMethodsService,
        IStateProvinceService stateProvinceService,
        IStoreService storeService)
    {
        _addressService = addressService;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _giftCardService = giftCardService;
        _localizationService = localizationService;
        _orderService = orderService;
        _productAttributeParser = productAttributeParser;
        _productService = productService;
        _orderSyncRepository = orderSyncRepository;
        _orderRepository = orderRepository;
        _rewardPointService = rewardPointService;
        _settingService = settingService;
        _shipmentService = shipmentService;
        _shippingMethodsService = shippingMethodsService;
        _stateProvinceService = stateProvinceService;
        _storeService = storeService;
    }

    /// <summary>
    /// Reads a comma-separated list of status ids, trimming entries and dropping empty ones. An
    /// unparsable entry becomes 0 and survives only if 0 is a defined OrderStatus value. Undefined
    /// ids and duplicates are removed. If nothing valid remains, including for a null or empty
    /// setting, every OrderStatus value is returned, so an empty setting exports all statuses
    /// rather than none.
    /// </summary>
    public static IList<int> ParseOrderStatusIds(string value)
    {
        var ids = (value ?? string.Empty)
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(id => int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0)
            .Where(id => Enum.IsDefined(typeof(OrderStatus), id))
            .Distinct()
            .ToList();

        return ids.Any() ? ids : Enum.GetValues<OrderStatus>().Select(status => (int)status).ToList();
    }

    /// <summary>
    /// Returns null for a null address, so callers must handle a missing invoice or delivery
    /// address.
    /// </summary>
    protected virtual async Task<BillbeeAddress> BuildAddressAsync(Address address, BillbeeIntegrationSettings settings)
    {
        if (address == null)
            return null;

        // CountryId and StateProvinceId are nullable. A null compares false with "> 0", so .Value
        // is read only when an id is present.
        var country = address.CountryId > 0
            ? await _countryService.GetCountryByIdAsync(address.CountryId.Value)
            : null;
        var stateProvince = address.StateProvinceId > 0
            ? await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.Value)
            : null;

        string street;
        string house;
        // Without splitting, the whole trimmed Address1 goes into Street and HouseNumber is empty.
        // With splitting, the helper decides both parts.
        if (!settings.SplitStreetAndHouseNumber)
        {
            street = address.Address1?.Trim() ?? string.Empty;
            house = string.Empty;
        }
        else
        {
            (street, house) = BillbeeMappingHelper.SplitStreet(address.Address1);
        }

        return new BillbeeAddress
        {
            FirstName = address.FirstName,
            LastName = address.LastName,
            Street = street,
            HouseNumber = house,
            Address2 = address.Address2,
            Postcode = address.ZipPostalCode,
            City = address.City,
            CountryCode = country?.TwoLetterIsoCode,
            Company = address.Company,
            State = stateProvince == null ? null : !string.IsNullOrWhiteSpace(stateProvince.Abbreviation) ? stateProvince.Abbreviation : stateProvince.Name
        };
    }

    /// <summary>
    /// Derives a percentage rate from amounts with and without tax. It returns 0 when the excluding
    /// amount is not positive (which also avoids dividing by zero), when the order has no tax, or
    /// when the derived rate is not positive. Example: 11.91 incl. and 10.01 excl. give about
    /// 18.98. If the order's rates include 19, the gap of 0.02 is within 0.05, so 19 is returned.
    /// Otherwise the raw value is rounded to 2 decimals.
    /// </summary>
    protected static decimal GetTaxRate(decimal amountInclTax, decimal amountExclTax, Order order, IList<decimal> orderTaxRates)
    {
        if (amountExclTax <= decimal.Zero || order.OrderTax == decimal.Zero)
            return decimal.Zero;

        var rate = ((amountInclTax - amountExclTax) / amountExclTax) * 100M;
        if (rate <= decimal.Zero)
            return decimal.Zero;

        if (orderTaxRates.Any())
        {
            var closest = orderTaxRates.OrderBy(orderRate => Math.Abs(orderRate - rate)).First();
            if (Math.Abs(closest - rate) <= 0.05m)
                return closest;
        }

        return Math.Round(rate, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// An explicit setting wins, trimmed and upper-cased. Otherwise the country of the store's
    /// shipping origin address is used. The result is null when no origin address is configured or
    /// it has no country.
    /// </summary>
    protected virtual async Task<string> GetDeliverySourceCountryCodeAsync(BillbeeIntegrationSettings settings, int storeId)
    {
        if (!string.IsNullOrWhiteSpace(settings.DeliverySourceCountryCode))
            return settings.DeliverySourceCountryCode.Trim().ToUpperInvariant();

        var shippingSettings = await _settingService.LoadSettingAsync<ShippingSettings>(storeId);
        if (shippingSettings.ShippingOriginAddressId == 0)
            return null;

        var originAddress = await _addressService.GetAddressByIdAsync(shippingSettings.ShippingOriginAddressId);
        if (originAddress?.CountryId is > 0)
        {
            var country = await _countryService.GetCountryByIdAsync(originAddress.CountryId.Value);
            return country?.TwoLetterIsoCode;
        }

        return null;
    }

    public virtual async Task<IPagedList<Order>> SearchOrdersAsync(Store store, BillbeeIntegrationSettings settings, DateTime startDateUtc, int pageIndex, int pageSize)
    {
        // The start date is moved back by the overlap minutes so orders near the boundary of the
        // previous run are picked up again.
        var fromUtc = startDateUtc.AddMinutes(-settings.StartDateOverlapMinutes);
        var changedOrderIds = _orderSyncRepository.Table.Where(row => row.ChangedOnUtc >= fromUtc).Select(row => row.OrderId);
        // Orders without a shipping method are never returned, whatever their status.
        var query = _orderRepository.Table.Where(order =>
            !order.Deleted &&
            (order.CreatedOnUtc >= fromUtc || changedOrderIds.Contains(order.Id)) &&
            order.ShippingMethod != null &&
            order.ShippingMethod != string.Empty);

        if (!settings.AllStoresInOneConnection)
            query = query.Where(order => order.StoreId == store.Id);

        // The whole matching set is loaded and ordered newest first before Evaluate runs in
        // memory. Paging therefore happens afterwards over the filtered list, and the page count
        // reflects only orders that passed Evaluate.
        var orders = (await query.OrderByDescending(order => order.CreatedOnUtc).ToListAsync())
            .Where(order => Evaluate(order, settings).Success)
            .ToList();

        return new PagedList<Order>(orders, pageIndex, pageSize);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure decides the reason code. Example: a
    /// deleted order while the plugin is disabled reports "plugin-disabled".
    /// </summary>
    public virtual (bool Success, string Reason) Evaluate(Order order, BillbeeIntegrationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (!settings.Enabled)
            return (false, "plugin-disabled");

        if (order.Deleted)
            return (false, "order-deleted");

        if (settings.ExportFromDateUtc.HasValue && order.CreatedOnUtc < settings.ExportFromDateUtc.Value)
            return (false, "before-export-start-date");

        // The status list is parsed again on each call, so an empty setting admits every status
        // (see ParseOrderStatusIds).
        var statusIds = ParseOrderStatusIds(settings.ExportOrderStatusIds);
        if (!statusIds.Contains(order.OrderStatusId))
            return (false, "order-status-excluded");

        // Unpaid orders pass only when ExportUnpaidOrders is on. Otherwise the payment status must
        // be in ExportPaymentStatusIds.
        if (!settings.ExportUnpaidOrders && !ExportPaymentStatusIds.Contains(order.PaymentStatusId))
            return (false, "payment-status-excluded");

        return (true, null);
    }

    /// <summary>
    /// Resolves an order from text that is either an internal id or a custom order number.
    /// </summary>
    public virtual async Task<Order> FindOrderAsync(Store store, BillbeeIntegrationSettings settings, string orderIdText)
    {
        if (string.IsNullOrWhiteSpace(orderIdText))
            return null;

        var value = orderIdText.Trim();
        Order order = null;

        // A positive integer is tried as an id first. If an order with that id exists, the custom
        // number is never checked, so "1005" finds order id 1005 even when another order has
        // custom number "1005".
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var orderId) && orderId > 0)
            order = await _orderService.GetOrderByIdAsync(orderId);

        order ??= await _orderService.GetOrderByCustomOrderNumberAsync(value);

        if (order == null || order.Deleted)
            return null;

        // Uses the same store scoping as SearchOrdersAsync: with separate store connections, an
        // order from another store counts as not found.
        if (!settings.AllStoresInOneConnection && order.StoreId != store.Id)
            return null;

        return order;
    }

    /// <summary>
    /// Maps an order to a configured state by precedence: cancelled, complete, shipped or
    /// delivered, paid or partially refunded, processing, then pending. Example: a processing order
    /// that is paid gets StateForPaid. A fully refunded order skips the paid branch and falls
    /// through to processing or pending.
    /// </summary>
    public virtual int GetBillbeeState(Order order, BillbeeIntegrationSettings settings)
    {
        if (order.OrderStatus == OrderStatus.Cancelled)
            return settings.StateForCancelled;
        if (order.OrderStatus == OrderStatus.Complete)
            return settings.StateForComplete;
        if (order.ShippingStatus is ShippingStatus.Delivered or ShippingStatus.Shipped)
            return settings.StateForShipped;
        if (order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded)
            return settings.StateForPaid;
        if (order.OrderStatus == OrderStatus.Processing)
            return settings.StateForProcessing;

        return settings.StateForPending;
    }

    /// <summary>
    /// Returns the payload together with the adjustment amount. That amount is non-zero only when
    /// adjustment lines are enabled and an "adjustment" line of at least 0.01 was added.
    /// </summary>
    public virtual async Task<(BillbeeOrder Order, decimal AdjustmentAmount)> BuildOrderAsync(Order order, BillbeeIntegrationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(order);

        // Customer currency is used only when the setting is on, a currency code exists and the
        // stored rate is positive. Otherwise amounts stay in the primary currency at a rate of 1.
        var useCurrencyRate = settings.ExportInCustomerCurrency &&
                              !string.IsNullOrWhiteSpace(order.CustomerCurrencyCode) &&
                              order.CurrencyRate > decimal.Zero;

        var currencyRate = useCurrencyRate ? order.CurrencyRate : decimal.One;
        // Each amount is converted and rounded on its own, so the sum of lines can drift from the
        // converted total; the adjustment line below absorbs that drift.
        decimal ConvertAmount(decimal amount) => BillbeeMappingHelper.Round(amount * currencyRate);

        var currencyCode = order.CustomerCurrencyCode;
        if (!useCurrencyRate)
        {
            var currencySettings = await _settingService.LoadSettingAsync<CurrencySettings>(order.StoreId);
            var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);
            // Falls back to the customer currency code when the primary store currency cannot be
            // loaded.
            currencyCode = primaryCurrency?.CurrencyCode ?? order.CustomerCurrencyCode;
        }

        Address billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        Address shippingAddress = order.ShippingAddressId > 0
            ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value)
            : null;
        Address pickupAddress = order.PickupInStore && order.PickupAddressId > 0
            ? await _addressService.GetAddressByIdAsync(order.PickupAddressId.Value)
            : null;

        var invoiceAddress = await BuildAddressAsync(billingAddress, settings);
        // The delivery address is the pickup address first, then the shipping address, then the
        // billing address.
        var deliveryAddress = await BuildAddressAsync(pickupAddress ?? shippingAddress ?? billingAddress, settings);

        // A pickup address with no name gets the billing first and last name, so the delivery
        // address always carries a recipient name when billing has one.
        if (pickupAddress != null && deliveryAddress != null && invoiceAddress != null &&
            string.IsNullOrWhiteSpace(deliveryAddress.FirstName) &&
            string.IsNullOrWhiteSpace(deliveryAddress.LastName))
        {
            deliveryAddress.FirstName = invoiceAddress.FirstName;
            deliveryAddress.LastName = invoiceAddress.LastName;
        }

        var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
        var customerSettings = await _settingService.LoadSettingAsync<CustomerSettings>(order.StoreId);
        // NickName is the username when usernames are enabled and set, otherwise the customer
        // email, otherwise the billing email.
        var username = customerSettings.UsernamesEnabled && !string.IsNullOrWhiteSpace(customer?.Username)
            ? customer.Username
            : string.IsNullOrWhiteSpace(customer?.Email) ? billingAddress?.Email : customer.Email;

        DateTime? shippingDate = null;
        // A ship date is set only for shipped or delivered orders. It is the latest ShippedDateUtc
        // among the shipments and stays null if none has a date.
        if (order.ShippingStatus is ShippingStatus.Delivered or ShippingStatus.Shipped)
        {
            var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);
            shippingDate = shipments.Where(shipment => shipment.ShippedDateUtc.HasValue)
                .Select(shipment => shipment.ShippedDateUtc)
                .OrderByDescending(date => date)
                .FirstOrDefault();
        }

        // Uses the same truncation as GetShippingProfilesAsync so this value matches a profile id
        // listed there.
        var shippingProfile = order.ShippingMethod?.Trim();
        if (!string.IsNullOrEmpty(shippingProfile) && shippingProfile.Length > BillbeeIntegrationDefaults.MaxShippingProfileLength)
            shippingProfile = shippingProfile[..BillbeeIntegrationDefaults.MaxShippingProfileLength];

        var model = new BillbeeOrder
        {
            OrderId = order.Id.ToString(CultureInfo.InvariantCulture),
            OrderNumber = string.IsNullOrWhiteSpace(order.CustomOrderNumber) ? order.Id.ToString(CultureInfo.InvariantCulture) : order.CustomOrderNumber,
            CurrencyCode = currencyCode,
            DeliverySourceCountryCode = await GetDeliverySourceCountryCodeAsync(settings, order.StoreId),
            NickName = username,
            ShipCost = ConvertAmount(order.OrderShippingInclTax),
            InvoiceAddress = invoiceAddress,
            DeliveryAddress = deliveryAddress,
            OrderDate = BillbeeMappingHelper.FormatDate(order.CreatedOnUtc),
            Email = !string.IsNullOrWhiteSpace(billingAddress?.Email) ? billingAddress.Email : customer?.Email,
            Phone1 = !string.IsNullOrWhiteSpace(billingAddress?.PhoneNumber) ? billingAddress.PhoneNumber : shippingAddress?.PhoneNumber,
            PayDate = BillbeeMappingHelper.FormatDate(order.PaidDateUtc),
            ShipDate = BillbeeMappingHelper.FormatDate(shippingDate),
            PaymentMethod = BillbeeMappingHelper.GetPaymentTypeId(order.PaymentMethodSystemName, settings),
            OrderStatusId = GetBillbeeState(order, settings),
            ShippingProfileId = string.IsNullOrEmpty(shippingProfile) ? null : shippingProfile,
            VatId = string.IsNullOrWhiteSpace(order.VatNumber) ? null : order.VatNumber.Trim(),
            PaymentTransactionId = !string.IsNullOrWhiteSpace(order.CaptureTransactionId)
                ? order.CaptureTransactionId.Trim()
                : !string.IsNullOrWhiteSpace(order.AuthorizationTransactionId)
                    ? order.AuthorizationTransactionId.Trim()
                    : null
        };

        // The order's own tax rates let GetTaxRate snap derived rates to known values.
        var orderTaxRates = _orderService.ParseTaxRates(order, order.TaxRates).Keys.ToList();
        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
        // Collects each item's rate with its gross line total, used to pick the dominant rate for
        // adjustment lines.
        var taxRatesByItem = new List<(decimal TaxRate, decimal AmountInclTax)>();

        foreach (var orderItem in orderItems)
        {
            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
            var productId = orderItem.ProductId.ToString(CultureInfo.InvariantCulture);
            // A combination-specific product id is used only when combinations are exported as
            // products, stock is managed by attributes and the attributes match a combination.
            // Otherwise the plain product id is used.
            if (product != null && settings.ExportCombinationsAsProducts && product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes)
            {
                var combination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, orderItem.AttributesXml);
                if (combination != null)
                    productId = BillbeeProductBuilder.GetBillbeeProductId(product.Id, combination.Id);
            }

            // The rate is derived from the line totals rather than unit prices, which reduces
            // rounding noise on low unit prices.
            var taxRate = GetTaxRate(orderItem.PriceInclTax, orderItem.PriceExclTax, order, orderTaxRates);
            taxRatesByItem.Add((taxRate, orderItem.PriceInclTax));

            var options = BillbeeMappingHelper.ParseOptions(orderItem.AttributeDescription)
                .Select(option => new BillbeeOrderProductOption
                {
                    Name = option.Key,
                    Value = option.Value
                }).ToList();

            model.OrderProducts.Add(new BillbeeOrderProduct
            {
                ProductId = productId,
                Name = product == null ? $"Product {orderItem.ProductId}" : await _localizationService.GetLocalizedAsync(product, item => item.Name, order.CustomerLanguageId),
                Sku = product == null ? null : await _productService.FormatSkuAsync(product, orderItem.AttributesXml),
                Quantity = orderItem.Quantity,
                UnitPrice = ConvertAmount(orderItem.UnitPriceInclTax),
                DiscountPercent = decimal.Zero,
                TaxRate = taxRate,
                Options = options.Any() ? options : null
            });
        }

        var adjustmentAmount = decimal.Zero;
        if (settings.ExportAdjustmentLines)
        {
            // Adds a synthetic line with no product id or SKU and a localized name. The amount
            // must already be converted and signed by the caller.
            async Task AddLineAsync(string resourceKey, decimal amount, decimal taxRate)
            {
                model.OrderProducts.Add(new BillbeeOrderProduct
                {
                    Name = await _localizationService.GetResourceAsync($"{BillbeeIntegrationDefaults.ResourcePrefix}{resourceKey}", order.CustomerLanguageId),
                    Quantity = decimal.One,
                    UnitPrice = amount,
                    DiscountPercent = decimal.Zero,
                    TaxRate = taxRate
                });
            }

            // Picks the rate carrying the largest gross amount. Example: 19% items totalling 50
            // and 7% items totalling 80 give 7. With no items it is 0.
            var dominantTaxRate = taxRatesByItem
                .GroupBy(item => item.TaxRate)
                .OrderByDescending(group => group.Sum(item => item.AmountInclTax))
                .Select(group => group.Key)
                .FirstOrDefault();

            // The subtotal minus the item line totals is treated as checkout attribute charges. It
            // is added only when it is at least 0.01, so negative differences are left to the
            // final adjustment.
            var checkoutAttributesInclTax = order.OrderSubtotalInclTax - orderItems.Sum(orderItem => orderItem.PriceInclTax);
            if (checkoutAttributesInclTax >= 0.01M)
                await AddLineAsync("checkoutAttributes", ConvertAmount(checkoutAttributesInclTax), dominantTaxRate);

            if (order.OrderSubTotalDiscountInclTax > decimal.Zero)
                await AddLineAsync("subtotalDiscount", -ConvertAmount(order.OrderSubTotalDiscountInclTax), dominantTaxRate);

            // The payment fee is checked for non-zero rather than positive, so a negative fee (a
            // discount) is also exported, with its own derived rate.
            if (order.PaymentMethodAdditionalFeeInclTax != decimal.Zero)
                await AddLineAsync("paymentFee", ConvertAmount(order.PaymentMethodAdditionalFeeInclTax), GetTaxRate(order.PaymentMethodAdditionalFeeInclTax, order.PaymentMethodAdditionalFeeExclTax, order, orderTaxRates));

            // Order discount, gift card and reward point lines are negative and carry a 0% rate.
            if (order.OrderDiscount > decimal.Zero)
                await AddLineAsync("orderDiscount", -ConvertAmount(order.OrderDiscount), decimal.Zero);

            var giftCards = await _giftCardService.GetGiftCardUsageHistoryAsync(order);
            var giftCardAmount = giftCards.Sum(history => history.UsedValue);
            if (giftCardAmount > decimal.Zero)
                await AddLineAsync("giftCard", -ConvertAmount(giftCardAmount), decimal.Zero);

            // The reward points entry is loaded only when the order references one, and it is used
            // only when its UsedAmount is positive.
            if (order.RewardPointsHistoryEntryId is > 0 && await _rewardPointService.GetRewardPointsHistoryEntryByIdAsync(order.RewardPointsHistoryEntryId.Value) is { UsedAmount: > decimal.Zero } rewardPointEntry)
                await AddLineAsync("rewardPoints", -ConvertAmount(rewardPointEntry.UsedAmount), decimal.Zero);

            // Any remaining difference between the converted order total and lines plus shipping
            // becomes a 0% "adjustment" line. Example: total 100.00 and computed 99.98 add 0.02,
            // while a difference of 0.004 is dropped and reported as 0.
            var calculatedTotalInclTax = model.OrderProducts.Sum(line => line.Quantity * line.UnitPrice) + model.ShipCost;
            adjustmentAmount = ConvertAmount(order.OrderTotal) - calculatedTotalInclTax;
            if (Math.Abs(adjustmentAmount) >= 0.01M)
                await AddLineAsync("adjustment", adjustmentAmount, decimal.Zero);
            else
                adjustmentAmount = decimal.Zero;
        }

        // Checkout attributes become a customer comment dated at order creation, and only when
        // their plain text is non-blank.
        if (settings.ExportCheckoutAttributesAsComment)
        {
            var attributes = BillbeeMappingHelper.ToPlainText(order.CheckoutAttributeDescription);
            if (!string.IsNullOrWhiteSpace(attributes))
            {
                model.OrderHistory.Add(new BillbeeOrderComment
                {
                    DateAdded = BillbeeMappingHelper.FormatDate(order.CreatedOnUtc),
                    Comment = attributes,
                    FromCustomer = true
                });
            }
        }

        // Customer-visible notes are added oldest first under the store name. Notes whose plain
        // text is blank are skipped.
        if (settings.ExportCustomerVisibleNotes)
        {
            var store = await _storeService.GetStoreByIdAsync(order.StoreId);
            var notes = await _orderService.GetOrderNotesByOrderIdAsync(order.Id, displayToCustomer: true);
            foreach (var note in notes.OrderBy(note => note.CreatedOnUtc))
            {
                var plainText = BillbeeMappingHelper.ToPlainText(note.Note);
                if (string.IsNullOrWhiteSpace(plainText))
                    continue;

                model.OrderHistory.Add(new BillbeeOrderComment
                {
                    DateAdded = BillbeeMappingHelper.FormatDate(note.CreatedOnUtc),
                    Name = store?.Name,
                    Comment = plainText,
                    FromCustomer = false
                });
            }
        }

        return (model, adjustmentAmount);
    }

    /// <summary>
    /// Gathers profile names from all configured shipping methods and from distinct shipping
    /// methods on recent orders. The recent orders are limited to ShippingProfileDays back and
    /// ShippingProfileMaxFromOrders names, and are store-scoped unless all stores share one
    /// connection.
    /// </summary>
    public virtual async Task<IList<BillbeeShippingProfile>> GetShippingProfilesAsync(Store store, BillbeeIntegrationSettings settings)
    {
        var sinceUtc = DateTime.UtcNow.AddDays(-BillbeeIntegrationDefaults.ShippingProfileDays);

        var names = new List<string>();
        var allShippingMethods = await _shippingMethodsService.GetAllShippingMethodsAsync();
        names.AddRange(allShippingMethods.Select(method => method.Name));

        IQueryable<Order> query = _orderRepository.Table;
        query = query.Where(order => !order.Deleted && order.CreatedOnUtc >= sinceUtc && order.ShippingMethod != null && order.ShippingMethod != string.Empty);

        if (!settings.AllStoresInOneConnection)
            query = query.Where(order => order.StoreId == store.Id);

        var storeShipping = await query.Select(order => order.ShippingMethod).Distinct().Take(BillbeeIntegrationDefaults.ShippingProfileMaxFromOrders).ToListAsync();
        names.AddRange(storeShipping);

        // Names are trimmed and truncated before case-insensitive de-duplication, so names that
        // agree in their first allowed characters merge. Because Distinct keeps the first
        // occurrence, configured methods win over order names. Id and Name are the same string,
        // matching ShippingProfileId in BuildOrderAsync.
        return names
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Select(name => name.Length > BillbeeIntegrationDefaults.MaxShippingProfileLength ? name[..BillbeeIntegrationDefaults.MaxShippingProfileLength] : name)
            .Distinct(StringComparer.InvariantCultureIgnoreCase)
            .Select(name => new BillbeeShippingProfile { Id = name, Name = name })
            .ToList();
    }
}
