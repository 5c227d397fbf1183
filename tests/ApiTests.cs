/*
 * Drives the plugin's shop API over real HTTP through the shared host fixture, checking status
 * codes, JSON bodies and the database rows each action leaves behind. Each test creates its own
 * orders or products with the fixture's helpers. It changes plugin settings only inside
 * WithSettingsAsync, so the stored values come back afterwards, and calls the API with a freshly
 * computed key. It then reads BillbeeLog, BillbeeOrderSync and shop tables to confirm side
 * effects. All tests share one host and database, so assertions look only at rows tied to the
 * entities they created, and cache entries that earlier calls may have set are cleared first.
 */
using MelveVo.Plugin.Misc.BillbeeIntegration;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using MelveVo.Plugin.Misc.BillbeeIntegration.Services;
using Newtonsoft.Json.Linq;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;

namespace BillbeeIntegration.Tests;

/// <summary>
/// Jobs 4-13: the shop API as Billbee calls it.
/// </summary>
[Collection(nameof(HostCollection))]
public class ApiTests(HostFixture host)
{
    /// <summary>
    /// Use needs a result, so the lambda returns a dummy 0; removing the entry makes the next
    /// request behave as if nothing had been cached under that key.
    /// </summary>
    private Task ClearCacheAsync(string key) => host.Use(async sp => { await sp.GetRequiredService<IStaticCacheManager>().RemoveAsync(new CacheKey(key)); return 0; });

    [Fact]
    public async Task WrongKeyAnswers401AndLogsOneWarning()
    {
        // The failure entry for the loopback address may already exist from the wrong-key row of
        // GuardsOfTheApi; clearing it makes the first wrong call below count as the first failure.
        await ClearCacheAsync(string.Format(BillbeeIntegrationDefaults.AuthFailureCacheKey, "127.0.0.1"));

        //the default mode keeps errors and changes only; the warning is kept when everything is logged
        await host.WithSettingsAsync(s => s.LogMode = IntegrationLogMode.All, async () =>
        {
            // Both calls fail with 401, yet a single log row is expected afterwards: a repeated
            // failure from the same address is not logged again while its cache entry exists.
            Assert.Equal(401, (await host.ApiAsync("Action=Probe401", key: "wrong")).Status);
            Assert.Equal(401, (await host.ApiAsync("Action=Probe401", key: "wrong")).Status);
        });

        var log = Assert.Single(await host.RowsAsync<BillbeeLog>(l => l.Action == "Probe401"));
        Assert.Equal((BillbeeLogLevel.Warning, 401), (log.LogLevel, log.HttpStatus));
    }

    /// <summary>
    /// Each row names one guard and the status it must produce; the switch maps the name to the
    /// request that trips it, the body row posts a form padded with 70000 characters, and any other
    /// name sends a plain GetShippingProfiles call with a valid key.
    /// </summary>
    [Theory]
    [InlineData("wrong key", 401)]
    [InlineData("no action", 400)]
    [InlineData("unknown action", 400)]
    [InlineData("body too large", 413)]
    [InlineData("disabled", 503)]
    [InlineData("basic missing", 401)]
    [InlineData("basic given", 200)]
    [InlineData("action fails", 500)]
    public async Task GuardsOfTheApi(string guard, int status)
    {
        //an amount past decimal's range makes the order's export throw; placed long ago, no other export sees it
        var failing = guard != "action fails" ? null : await host.AddOrderAsync(o => (o.CurrencyRate, o.OrderTotal, o.CreatedOnUtc) = (1e20m, 1e10m, new DateTime(2000, 1, 1)));
        // Enabled is false only for the disabled row, and basic credentials are configured for
        // both basic rows, so the row without a header gets 401 while the row sending
        // BuildBasicAuth of the same pair gets 200.
        await host.WithSettingsAsync(s =>
        {
            s.Enabled = guard != "disabled";
            if (guard.StartsWith("basic"))
                (s.BasicAuthUserName, s.BasicAuthPassword) = ("bb", "secret");
        }, async () => Assert.Equal(status, (guard switch
        {
            "wrong key" => await host.ApiAsync("Action=GetShippingProfiles", key: "wrong"),
            "no action" => await host.ApiAsync(""),
            "unknown action" => await host.ApiAsync("Action=Nope"),
            "body too large" => await host.ApiAsync("", new FormUrlEncodedContent(new Dictionary<string, string> { ["Action"] = "GetShippingProfiles", ["Pad"] = new string('x', 70000) })),
            "basic given" => await host.ApiAsync("Action=GetShippingProfiles", basic: BillbeeKeyAuthenticator.BuildBasicAuth("bb", "secret")),
            "action fails" => await host.ApiAsync($"Action=GetOrder&OrderId={failing.Id}"),
            _ => await host.ApiAsync("Action=GetShippingProfiles")
        }).Status));

        // Only the failing GetOrder row gets here; the thrown export must leave an Error-level log
        // entry carrying status 500.
        if (status == 500)
            Assert.Contains(await host.RowsAsync<BillbeeLog>(l => l.Action == "GetOrder" && l.HttpStatus == 500), l => l.LogLevel == BillbeeLogLevel.Error);
    }

    [Fact]
    public async Task GetOrdersSendsIncludedOrdersSinceStartDateLessTheOverlapAndMarksThemSent()
    {
        // OrderTotal 17.30 is 0.50 above the 11.90 item plus 4.90 shipping, so the export has to
        // add a 0.50 line at 0 % tax and log a rounding warning.
        var order = await host.AddOrderAsync(o => o.OrderTotal = 17.30m);
        // Created two days before the start date, beyond the overlap, so GetOrders must skip it.
        var older = await host.AddOrderAsync(o => o.CreatedOnUtc = order.CreatedOnUtc.AddDays(-2));
        // Created 100 minutes before the start date and still expected, so the overlap subtracted
        // from StartDate is at least that long.
        var inOverlap = await host.AddOrderAsync(o => o.CreatedOnUtc = order.CreatedOnUtc.AddMinutes(-100));
        // Status 40 is not among the exported status ids 10,20,30 set below, so this order is
        // filtered out although its date matches.
        var cancelled = await host.AddOrderAsync(o => o.OrderStatusId = 40);
        JObject orders = null;
        // ExportFromDateUtc is cleared so only StartDate bounds the query; log mode All keeps the
        // rounding warning checked further down.
        await host.WithSettingsAsync(s => (s.LogMode, s.ExportFromDateUtc, s.ExportOrderStatusIds) = (IntegrationLogMode.All, null, "10,20,30"),
            async () => orders = await host.OrdersSinceAsync(order.CreatedOnUtc));

        Assert.Null(HostFixture.Find(orders, older));
        Assert.Null(HostFixture.Find(orders, cancelled));
        Assert.NotNull(HostFixture.Find(orders, inOverlap));
        // The test expects every match on one page of 250, so the page's length equals the
        // reported total.
        Assert.Equal(orders["orders"]!.Count(), (int)orders["paging"]["totalCount"]);
        var exported = HostFixture.Find(orders, order);
        // The address line Lindenweg 7b from AddOrderAsync must be split into street and house
        // number.
        Assert.Equal(("Lindenweg", "7b"), ((string)exported["invoice_address"]["street"], (string)exported["invoice_address"]["housenumber"]));
        // Shipping 4.90 is exported as ship_cost, and the fixture's default status 20 is reported
        // as order_status_id 2.
        Assert.Equal((4.90m, 2), ((decimal)exported["ship_cost"], (int)exported["order_status_id"]));
        var lines = exported["order_products"]!;
        Assert.Equal((11.90m, 19m), ((decimal)lines[0]["unit_price"], (decimal)lines[0]["tax_rate"]));
        Assert.Contains(lines, line => (decimal)line["unit_price"] == 0.50m && (decimal)line["tax_rate"] == 0m);
        // Exactly one sync row per order, counting this first export and stamping when it
        // happened.
        Assert.True(Assert.Single(await host.RowsAsync<BillbeeOrderSync>(r => r.OrderId == order.Id)) is { SentCount: 1, FirstSentOnUtc: not null });
        Assert.Contains(await host.RowsAsync<BillbeeLog>(l => l.OrderId == order.Id), l => l.LogLevel == BillbeeLogLevel.Warning && l.Message.Contains("Rounding 0.50"));

        //an order sent for the first time is not changed by that: a later poll past its creation leaves it out
        await host.WithSettingsAsync(s => s.ExportFromDateUtc = null, async () =>
        {
            // Polling from the older order's own creation time does return it, so its earlier
            // absence came from the date window alone.
            Assert.NotNull(HostFixture.Find(await host.OrdersSinceAsync(older.CreatedOnUtc), older));
            Assert.Null(HostFixture.Find(await host.OrdersSinceAsync(DateTime.UtcNow), older));
        });
    }

    [Fact]
    public async Task GetOrderFindsByIdOrCustomNumberElse404()
    {
        var order = await host.AddOrderAsync();
        // The numeric id and the custom order number must both resolve to the same order.
        foreach (var id in new[] { order.Id.ToString(), order.CustomOrderNumber })
        {
            var (status, body) = await host.ApiAsync($"Action=GetOrder&OrderId={id}");
            Assert.Equal((200, order.CustomOrderNumber), (status, (string)JObject.Parse(body)["order_number"]));
        }

        // Each successful GetOrder counts as a send on the single sync row, so two lookups give
        // SentCount 2.
        Assert.Equal(2, Assert.Single(await host.RowsAsync<BillbeeOrderSync>(r => r.OrderId == order.Id)).SentCount);
        // T-none is not numeric and cannot equal a generated number, which is T plus eight hex
        // digits, so nothing matches and the API answers 404.
        Assert.Equal(404, (await host.ApiAsync("Action=GetOrder&OrderId=T-none")).Status);
    }

    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 0)]
    public async Task AckOrderAcknowledgesOnceWithANoteButNotInTestMode(bool testMode, int notes)
    {
        var order = await host.AddOrderAsync();
        await host.WithSettingsAsync(s => s.TestMode = testMode, async () =>
        {
            // The second acknowledgement must add neither a sync row nor a second note; in test
            // mode the acknowledgement is still stored but no note is written.
            Assert.Equal(200, (await host.ApiAsync($"Action=AckOrder&OrderId={order.Id}")).Status);
            Assert.Equal(200, (await host.ApiAsync($"Action=AckOrder&OrderId={order.Id}")).Status);
        });

        Assert.NotNull(Assert.Single(await host.RowsAsync<BillbeeOrderSync>(r => r.OrderId == order.Id)).AcknowledgedOnUtc);
        Assert.Equal(notes, (await host.RowsAsync<OrderNote>(n => n.OrderId == order.Id)).Count);
    }

    [Fact]
    public async Task SetOrderStateShipsWithTheTrackingNumber()
    {
        //a pending order (unpaid, e.g. paid by invoice) can be shipped
        var order = await host.AddOrderAsync(o => o.OrderStatusId = 10);

        // State 4 with a tracking code must ship the order although status 10 is pending, creating
        // one shipment that carries the code.
        Assert.Equal(200, (await host.ApiAsync($"Action=SetOrderState&OrderId={order.Id}&NewStateId=4&TrackingCode=TRK-8&ShippingCarrier=DHL")).Status);

        Assert.Equal(ShippingStatus.Shipped, (await host.RowsAsync<Order>(o => o.Id == order.Id))[0].ShippingStatus);
        Assert.Equal("TRK-8", Assert.Single(await host.RowsAsync<Shipment>(s => s.OrderId == order.Id)).TrackingNumber);
        Assert.True(Assert.Single(await host.RowsAsync<BillbeeOrderSync>(r => r.OrderId == order.Id)) is { BillbeeStateId: 4, TrackingNumber: "TRK-8" });
    }

    [Theory]
    [InlineData("1", "00340434161094042557", false)]
    [InlineData(null, null, true)]
    public async Task ShippingWithoutTrackingNumberLooksItUpOverRestOrLeavesItPending(string number, string tracking, bool pending)
    {
        // With number 1 the REST lookup is expected to return a tracking code; the null row keeps
        // the generated number, for which nothing is found and the shipment stays pending.
        var order = await host.AddOrderAsync(o => o.CustomOrderNumber = number ?? o.CustomOrderNumber);
        // The settings are changed only in memory and handed straight to the service, so the
        // stored settings stay untouched and no restore is needed.
        var settings = await host.SettingsAsync();
        (settings.RestApiKey, settings.RestUserName, settings.RestApiPassword, settings.UseRestTrackingLookup) = ("standin-api-key", "standin@example.com", "standin-api-password", true);

        // Calls the state service directly, without the HTTP layer and its key check; Params
        // supplies the request values by name.
        await host.Use(async sp => await sp.GetRequiredService<IBillbeeOrderStateService>().SetOrderStateAsync(await host.StoreAsync(), settings,
            HostFixture.Params("OrderId", order.Id.ToString(), "NewStateId", "4")));

        var row = Assert.Single(await host.RowsAsync<BillbeeOrderSync>(r => r.OrderId == order.Id));
        Assert.Equal((tracking, pending), (row.TrackingNumber, row.TrackingPending));
        // A shipment is created in both rows, with a null tracking number while the lookup is
        // pending.
        Assert.Equal(tracking, Assert.Single(await host.RowsAsync<Shipment>(s => s.OrderId == order.Id)).TrackingNumber);
    }

    [Fact]
    public async Task GetProductsListsProductsAndCombinationsWithPriceStockAndSizes()
    {
        var (status, body) = await host.ApiAsync("Action=GetProducts&PageSize=250");

        Assert.Equal(200, status);
        // Products are keyed by their exported id; product 2 appears only through combination ids
        // such as 2-2, not under its own id.
        var products = JObject.Parse(body)["products"]!.ToDictionary(p => (string)p["id"]);
        Assert.DoesNotContain("2", products.Keys);
        var mug = products["1"];
        // The mug's price, tax rate, SKU, weight and height come from the seed data.
        Assert.Equal((11.90m, 19m, "MUG-1", 0.4m, 12m), ((decimal)mug["price"], (decimal)mug["vat_rate"], (string)mug["sku"], (decimal)mug["weight"], (decimal)mug["heightcm"]));
        Assert.Equal((21.99m, 3m, "TS-L"), ((decimal)products["2-2"]["price"], (decimal)products["2-2"]["quantity"], (string)products["2-2"]["sku"]));
    }

    [Theory]
    [InlineData("1", "1")]
    [InlineData("MUG-1", "1")]
    [InlineData("2-2", "2-2")]
    [InlineData("TS-L", "2-2")]
    [InlineData("2-9", null)]
    [InlineData("999", null)]
    public async Task GetProductFindsByIdCombinationOrSkuElse404(string productId, string expected)
    {
        // A product id, a SKU, a combination id and a combination SKU all resolve, while the
        // unknown combination 2-9 or product 999 gives 404.
        var (status, body) = await host.ApiAsync($"Action=GetProduct&ProductId={productId}");

        Assert.Equal(expected is null ? 404 : 200, status);
        if (expected is not null)
            Assert.Equal(expected, (string)JObject.Parse(body)["id"]);
    }

    [Fact]
    public async Task SetStockSetsTheStockWithAHistoryEntry()
    {
        // A fresh product with managed stock starts at 10, so the change to 4 is visible.
        var product = await host.AddProductAsync(ManageInventoryMethod.ManageStock);

        // Stock sync must be switched on for SetStock to be accepted.
        await host.WithSettingsAsync(s => s.StockSyncEnabled = true, async () =>
            Assert.Equal(200, (await host.ApiAsync($"Action=SetStock&ProductId={product.Id}&AvailableStock=4")).Status));

        Assert.Equal(4, (await host.RowsAsync<Product>(p => p.Id == product.Id))[0].StockQuantity);
        Assert.Equal("Stock set to 4 by Billbee", Assert.Single(await host.RowsAsync<StockQuantityHistory>(h => h.ProductId == product.Id)).Message);
    }

    [Fact]
    public async Task GetShippingProfilesListsShippingMethodsAndThoseOfRecentOrders()
    {
        // Locker 42 is not a configured method, so it can only be listed because a recent order
        // used it.
        await host.AddOrderAsync(o => o.ShippingMethod = "Locker 42");

        var (status, body) = await host.ApiAsync("Action=GetShippingProfiles");

        Assert.Equal(200, status);
        // The returned names must contain all three; further profiles may be present.
        Assert.Superset(new HashSet<string> { "Ground", "Express", "Locker 42" }, JArray.Parse(body).Select(p => (string)p["Name"]).ToHashSet());
    }

    [Fact]
    public async Task ConfigurationPageShowsBillbeesLastCall()
    {
        // Clears the cached record of Billbee's last call, so the page below must reflect the
        // request made next.
        await ClearCacheAsync("Nop.plugins.misc.billbeeintegration.endpointreached.1");

        Assert.Equal(200, (await host.ApiAsync("Action=GetShippingProfiles")).Status);

        // The configuration page names the last action in parentheses.
        Assert.Contains("(GetShippingProfiles)", await host.Client.GetStringAsync("Admin/BillbeeIntegrationSettings/Configure"));
    }
}
