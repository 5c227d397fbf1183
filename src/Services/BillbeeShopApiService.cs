/*
 * Answers Billbee shop API requests for one nopCommerce store and turns each into a
 * BillbeeActionResult that carries serialized JSON, a message and a summary. HandleAsync maps the
 * action name, ignoring case, onto a fixed list. Order and product reads go to local methods that
 * use the order and product builders. Order-state and stock writes go to their own services.
 * Paging parameters are read leniently, and the page size is capped by the settings and a global
 * limit. Order reads mark the returned orders as sent through the sync service unless the call is
 * a self-test.
 */
using MelveVo.Plugin.Misc.BillbeeIntegration.Api;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using Newtonsoft.Json;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Stores;
using System.Globalization;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Services;

public class BillbeeShopApiService(
    BillbeeOrderBuilder orderBuilder,
    BillbeeProductBuilder productBuilder,
    IBillbeeLogService logService,
    IBillbeeOrderStateService orderStateService,
    IBillbeeOrderSyncService orderSyncService,
    IBillbeeStockService stockService,
    IStoreMappingService storeMappingService) : IBillbeeShopApiService
{
    /// <summary>
    /// These are the action names HandleAsync recognizes, and NormalizeAction returns one of these
    /// exact spellings, so the switch cases below must match them character for character.
    /// </summary>
    internal static readonly string[] SupportedActions =
    [
        "GetOrders",
        "GetOrder",
        "AckOrder",
        "SetOrderstate",
        "GetProducts",
        "GetProduct",
        "SetStock",
        "GetShippingProfiles"
    ];

    public IReadOnlyList<string> Actions => SupportedActions;

    public virtual string NormalizeAction(string action)
    {
        if (string.IsNullOrWhiteSpace(action))
            return null;

        // A padded or differently cased input is mapped to its canonical form, so " getorders "
        // becomes "GetOrders"; blank or unknown input yields null, which falls through to the 400
        // branch of HandleAsync.
        return Actions.FirstOrDefault(item => item.Equals(action.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public virtual async Task<BillbeeActionResult> HandleAsync(
        Store store,
        BillbeeIntegrationSettings settings,
        string action,
        Func<string, string> getParameter,
        bool isSelfTest = false)
    {
        // These checks run before the action is examined, so a null store or settings throws even
        // when the action is unknown, instead of giving a 400 result.
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(getParameter);

        return NormalizeAction(action) switch
        {
            "GetOrders" => await GetOrdersAsync(store, settings, getParameter, isSelfTest),
            "GetOrder" => await GetOrderAsync(store, settings, getParameter, isSelfTest),
            "AckOrder" => await orderStateService.AckOrderAsync(store, settings, getParameter),
            "SetOrderstate" => await orderStateService.SetOrderStateAsync(store, settings, getParameter),
            "GetProducts" => await GetProductsAsync(store, settings, getParameter),
            "GetProduct" => await GetProductAsync(store, settings, getParameter),
            "SetStock" => await stockService.SetStockAsync(store, settings, getParameter),
            "GetShippingProfiles" => await GetShippingProfilesAsync(store, settings),
            _ => BillbeeActionResult.Error(400, "Unknown Billbee action.", BillbeeLogLevel.Warning)
        };
    }

    /// <summary>
    /// Every response shares these settings: null properties are left out, the output is compact,
    /// and numbers and dates use the invariant culture.
    /// </summary>
    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        Culture = CultureInfo.InvariantCulture
    };

    protected virtual async Task<BillbeeActionResult> GetOrdersAsync(Store store, BillbeeIntegrationSettings settings, Func<string, string> getParameter, bool isSelfTest)
    {
        var startDateText = getParameter("startdate");
        DateTime startDateUtc;
        // A missing startdate falls back to DefaultStartDateDays before now, but a startdate that
        // is present and cannot be parsed is rejected with 400 rather than defaulted.
        if (string.IsNullOrWhiteSpace(startDateText))
            startDateUtc = DateTime.UtcNow.AddDays(-BillbeeIntegrationDefaults.DefaultStartDateDays);
        else if (!BillbeeMappingHelper.TryParseUtcDate(startDateText, out startDateUtc))
            return BillbeeActionResult.Error(400, "Invalid Billbee startdate.", BillbeeLogLevel.Warning);

        var page = GetPage(getParameter("page"));
        var pageSize = GetPageSize(getParameter("pagesize"), settings);

        // The builder expects a zero-based page index, while Billbee's page is one-based, so page
        // 1 becomes index 0.
        var orders = await orderBuilder.SearchOrdersAsync(store, settings, startDateUtc, page - 1, pageSize);
        var orderRows = await orderSyncService.GetByOrderIdsAsync(orders.Select(order => order.Id).ToArray());
        // Sync rows are keyed by order id; a duplicate key would make ToDictionary throw, so there
        // must be at most one row per order.
        var rowsByOrderId = orderRows.ToDictionary(row => row.OrderId);

        var response = new BillbeeOrdersResponse
        {
            Paging = GetPaging(page, pageSize, orders.TotalCount)
        };

        foreach (var order in orders)
        {
            var (billbeeOrder, logRounding) = await orderBuilder.BuildOrderAsync(order, settings);
            response.Orders.Add(billbeeOrder);
            var row = rowsByOrderId.GetValueOrDefault(order.Id);
            // A rounding warning is logged only when the order has no recorded first send, the
            // call is not a self-test, and the absolute rounding exceeds RoundingWarningAmount. An
            // order that was already sent is therefore not logged again.
            if (row?.FirstSentOnUtc is null && !isSelfTest && Math.Abs(logRounding) > BillbeeIntegrationDefaults.RoundingWarningAmount)
                await LogRoundingAsync(store, settings, order.Id, billbeeOrder, logRounding);
        }

        if (!isSelfTest)
            await orderSyncService.MarkSentAsync(orders);

        var result = BillbeeActionResult.Ok(
            Serialize(response),
            $"{orders.Count} Billbee order(s), page {page} of {response.Paging.TotalPages}, total {orders.TotalCount}.");
        // The summary keeps both the raw startdate text and the parsed UTC value. It lists the
        // returned ids, or "none" for an empty page.
        result.Summary = $"startdate={startDateText} parsed={startDateUtc:O} page={page} pagesize={pageSize} ids={(orders.Any() ? string.Join(",", orders.Select(order => order.Id)) : "none")}";
        return result;
    }

    protected virtual async Task LogRoundingAsync(Store store, BillbeeIntegrationSettings settings, int orderId, BillbeeOrder model, decimal rounding)
    {
        // The raw total is the sum of quantity times unit price plus shipping, and the expected
        // total takes the rounding away from it. For example, 2 × 9.99 + 4.90 = 24.88, and a
        // rounding of 0.03 gives 24.85. In the format string, index 2 (the currency) is printed
        // last.
        var totalRaw = model.OrderProducts.Sum(line => line.Quantity * line.UnitPrice) + model.ShipCost;
        var expectedTotal = totalRaw - rounding;
        await logService.LogAsync(
            settings,
            store.Id,
            BillbeeLogDirection.Outbound,
            "GetOrders",
            BillbeeLogLevel.Warning,
            string.Format(CultureInfo.InvariantCulture, "Order {0}: Rounding {1:F2} (raw total {3:F2}, expected {4:F2}, currency {2})", model.OrderNumber, rounding, model.CurrencyCode, totalRaw, expectedTotal),
            orderId: orderId,
            httpStatus: 200);
    }

    protected virtual async Task<BillbeeActionResult> GetOrderAsync(Store store, BillbeeIntegrationSettings settings, Func<string, string> getParameter, bool isSelfTest)
    {
        var orderIdText = getParameter("orderid");
        // The order id text is passed to FindOrderAsync unparsed, so that call decides how the id
        // is read.
        if (string.IsNullOrWhiteSpace(orderIdText))
            return BillbeeActionResult.Error(400, "Billbee parameter OrderId is required.", BillbeeLogLevel.Warning);

        var order = await orderBuilder.FindOrderAsync(store, settings, orderIdText);
        if (order is null)
        {
            var notFound = BillbeeActionResult.Error(404, "Billbee order was not found.", BillbeeLogLevel.Warning);
            notFound.Summary = $"OrderId={orderIdText}";
            return notFound;
        }

        // The rounding amount is thrown away here, so single-order reads never log rounding
        // warnings.
        var (billbeeOrder, _) = await orderBuilder.BuildOrderAsync(order, settings);
        if (!isSelfTest)
            await orderSyncService.MarkSentAsync([order]);

        var result = BillbeeActionResult.Ok(Serialize(billbeeOrder), $"Returned Billbee order {billbeeOrder.OrderNumber}.");
        result.OrderId = order.Id;
        result.Summary = $"OrderId={orderIdText}";
        return result;
    }

    protected virtual async Task<BillbeeActionResult> GetProductsAsync(Store store, BillbeeIntegrationSettings settings, Func<string, string> getParameter)
    {
        var page = GetPage(getParameter("page"));
        var pageSize = GetPageSize(getParameter("pagesize"), settings);
        var response = new BillbeeProductsResponse();

        // With product sync off, the call still succeeds, but with an empty list, a total of 0 and
        // therefore 0 total pages.
        if (!settings.ProductSyncEnabled)
        {
            response.Paging = GetPaging(page, pageSize, 0);

            var disabled = BillbeeActionResult.Ok(Serialize(response), "Billbee product sync is disabled.");
            disabled.Summary = $"page={page} pagesize={pageSize}";
            return disabled;
        }

        // The page is passed zero-based, the same way as for orders.
        var (products, totalCount) = await productBuilder.GetProductsAsync(store, settings, page - 1, pageSize);

        response.Products.AddRange(products);
        response.Paging = GetPaging(page, pageSize, totalCount);

        var result = BillbeeActionResult.Ok(
            Serialize(response),
            $"{products.Count} Billbee product(s), page {page} of {response.Paging.TotalPages}, total {totalCount}.");
        result.Summary = $"page={page} pagesize={pageSize}";
        return result;
    }

    protected virtual async Task<BillbeeActionResult> GetProductAsync(Store store, BillbeeIntegrationSettings settings, Func<string, string> getParameter)
    {
        var productIdText = getParameter("productid")?.Trim();
        if (string.IsNullOrWhiteSpace(productIdText))
            return BillbeeActionResult.Error(400, "Billbee parameter ProductId is required.", BillbeeLogLevel.Warning);

        // With sync disabled, product stays null, so the response is the same 404 as for an
        // unknown id.
        var (product, combination) = settings.ProductSyncEnabled
            ? await productBuilder.ParseProductIdAsync(productIdText)
            : (null, null);

        // The store-mapping check is skipped when all stores share one connection. A product that
        // exists but is not mapped to this store is reported as not found rather than forbidden.
        if (product is null || (!settings.AllStoresInOneConnection && !await storeMappingService.AuthorizeAsync(product, store.Id)))
        {
            var notFound = BillbeeActionResult.Error(404, "Billbee product was not found.", BillbeeLogLevel.Warning);
            notFound.ProductRef = productIdText;
            return notFound;
        }

        var billbeeProduct = await productBuilder.BuildProductAsync(product, combination, store, settings);
        var result = BillbeeActionResult.Ok(Serialize(billbeeProduct), $"Returned Billbee product {billbeeProduct.Id}.");
        result.ProductRef = productIdText;
        return result;
    }

    protected virtual async Task<BillbeeActionResult> GetShippingProfilesAsync(Store store, BillbeeIntegrationSettings settings)
    {
        var profiles = await orderBuilder.GetShippingProfilesAsync(store, settings);
        var result = BillbeeActionResult.Ok(Serialize(profiles), $"{profiles.Count} Billbee shipping profile(s).");
        // The summary is the comma-separated list of profile names, and it is empty when there are
        // no profiles.
        result.Summary = string.Join(", ", profiles.Select(profile => profile.Name));
        return result;
    }

    protected static int GetPage(string value)
    {
        // Non-numeric, zero or negative input gives page 1, and " 3 " gives 3.
        return int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var page) && page > 0
            ? page
            : 1;
    }

    protected static int GetPageSize(string value, BillbeeIntegrationSettings settings)
    {
        // The configured maximum is clamped to between 1 and MaxPageSizeLimit before use. A
        // missing or invalid request value takes DefaultPageSize, and the smaller of the two wins.
        // For example, with MaxPageSize set to 0, the cap becomes 1 and every page holds one item.
        var maxPageSize = Math.Clamp(settings.MaxPageSize, 1, BillbeeIntegrationDefaults.MaxPageSizeLimit);
        var pageSize = int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
            ? parsed
            : BillbeeIntegrationDefaults.DefaultPageSize;

        return Math.Min(pageSize, maxPageSize);
    }

    protected static BillbeePaging GetPaging(int page, int pageSize, int totalCount)
    {
        // TotalPages rounds up, so 101 items at 50 per page gives 3 pages. A page size of zero or
        // less yields 0 pages instead of dividing by zero.
        return new BillbeePaging
        {
            Page = page,
            TotalCount = totalCount,
            TotalPages = pageSize > 0 ? (int)Math.Ceiling(totalCount / (double)pageSize) : 0
        };
    }

    protected static string Serialize(object value)
    {
        // Every payload goes through the shared SerializerSettings, so null properties never
        // appear in responses.
        return JsonConvert.SerializeObject(value, SerializerSettings);
    }
}
