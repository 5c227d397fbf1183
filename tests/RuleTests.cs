/*
 * Checks the plug-in's rules by calling its helpers directly, or by resolving its services through
 * the shared host fixture and reading the database rows they write. Each test builds its input,
 * such as an order, product, settings object or request parameters, and sends it down one path:
 * key checks, order export filtering and mapping, parsing, stock and state updates, logging and
 * sync bookkeeping. Tests that write rows use fresh orders, fresh products or unique action names,
 * so rows left by other tests in the shared host don't change their counts.
 */
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using LinqToDB;
using MelveVo.Plugin.Misc.BillbeeIntegration;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using MelveVo.Plugin.Misc.BillbeeIntegration.Logger;
using MelveVo.Plugin.Misc.BillbeeIntegration.Services;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;

namespace BillbeeIntegration.Tests;

/// <summary>
/// The rules the jobs rest on, through the plug-in's services in the host.
/// </summary>
[Collection(nameof(HostCollection))]
public class RuleTests(HostFixture host)
{
    /// <summary>
    /// Shared secret for the key tests; it is used both to sign and to validate.
    /// </summary>
    private const string Secret = "S3cretKeyS3cretKey";

    /// <summary>
    /// Cases at 1000 and 2000 seconds back show that keys fall into 1000-second windows and that
    /// only the current and the previous one are accepted. A key from a different secret fails, and
    /// so does an empty secret, even when the key was signed with that same empty secret.
    /// </summary>
    [Theory]
    [InlineData(Secret, Secret, 0, true)]
    [InlineData(Secret, Secret, 1000, true)]
    [InlineData(Secret, Secret, 2000, false)]
    [InlineData(Secret, "OtherKeyOtherKey", 0, false)]
    [InlineData("", "", 0, false)]
    public void KeyIsValidInTheCurrentAndPreviousWindowOnly(string secret, string signedWith, int ageSeconds, bool valid)
    {
        // Signs with signedWith at a time ageSeconds ago, so the key lands in an earlier window.
        var key = BillbeeKeyAuthenticator.ComputeKey(signedWith, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ageSeconds);
        Assert.Equal(valid, BillbeeKeyAuthenticator.Validate(secret, key));
    }

    /// <summary>
    /// Rebuilds the key by hand and compares it with ComputeKey.
    /// </summary>
    [Fact]
    public void KeyIsMadeAsReadmeDescribes()
    {
        // HashData takes the key first, so the window text is the HMAC key and the secret is the
        // message. The window comes from integer division of the Unix time by 1000, so 1765000999
        // gives "1765000".
        var hex = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("1765000"), Encoding.UTF8.GetBytes(Secret))).ToLowerInvariant();
        // The lowercase hex digest is Base64-encoded as text, and then '=', '/' and '+' are
        // removed, so the key is plain alphanumeric.
        var expected = Convert.ToBase64String(Encoding.UTF8.GetBytes(hex)).Replace("=", "").Replace("/", "").Replace("+", "");
        Assert.Equal(expected, BillbeeKeyAuthenticator.ComputeKey(Secret, 1765000999));
    }

    /// <summary>
    /// With an empty user name no check is made, and a missing header passes. With a user set, the
    /// header must use the Basic scheme, hold valid Base64 and contain "user:password" with both
    /// parts matching.
    /// </summary>
    [Theory]
    [InlineData(null, "", "pw", true)]
    [InlineData("bb:pw", "bb", "pw", true)]
    [InlineData("bb:no", "bb", "pw", false)]
    [InlineData("xx:pw", "bb", "pw", false)]
    [InlineData("bbpw", "bb", "pw", false)]
    [InlineData(null, "bb", "pw", false)]
    [InlineData("Bearer YmI6cHc=", "bb", "pw", false)]
    [InlineData("Basic !!!", "bb", "pw", false)]
    public void BasicCredentialsAreCheckedWhenAUserIsSet(string credentials, string user, string password, bool valid)
    {
        // Values that already contain a space are full headers, such as "Bearer …" or "Basic !!!",
        // and pass through unchanged. Null also passes through, and anything else is encoded as a
        // Basic header.
        var header = credentials is null || credentials.Contains(' ') ? credentials : "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
        Assert.Equal(valid, BillbeeKeyAuthenticator.ValidateBasicAuth(header, user, password));
    }

    /// <summary>
    /// The "disabled deleted" case yields plugin-disabled, so the enabled check runs before the
    /// deleted check. "authorized only" is still included while unpaid export is off. An empty
    /// status list applies no status filter at all.
    /// </summary>
    [Theory]
    [InlineData("included", null)]
    [InlineData("authorized only", null)]
    [InlineData("disabled", "plugin-disabled")]
    [InlineData("disabled deleted", "plugin-disabled")]
    [InlineData("deleted", "order-deleted")]
    [InlineData("before start", "before-export-start-date")]
    [InlineData("status", "order-status-excluded")]
    [InlineData("unpaid", "payment-status-excluded")]
    [InlineData("no status filter", null)]
    public async Task EvaluateExcludes(string @case, string reason)
    {
        // The order status is fixed at 30 and is listed in the default filter "10,20,30"; the
        // payment status varies by case.
        var order = new Order { OrderStatusId = 30, PaymentStatusId = @case == "authorized only" ? 20 : 10, CreatedOnUtc = DateTime.UtcNow, Deleted = @case.Contains("deleted") };
        var settings = new BillbeeIntegrationSettings { ExportOrderStatusIds = "10,20,30", ExportFromDateUtc = DateTime.UtcNow.AddDays(-1),
            Enabled = !@case.StartsWith("disabled"), ExportUnpaidOrders = !@case.Contains("unpaid") && @case != "authorized only" };
        if (@case == "before start")
            settings.ExportFromDateUtc = DateTime.UtcNow.AddHours(1);
        if (@case.StartsWith("status") || @case == "no status filter")
            settings.ExportOrderStatusIds = @case == "status" ? "10,20" : "";

        // Evaluate is synchronous, so it is wrapped in Task.FromResult to fit host.Use.
        var (included, why) = await host.Use(sp => Task.FromResult(sp.GetRequiredService<BillbeeOrderBuilder>().Evaluate(order, settings)));

        // Comparing tuples also asserts that an order is included exactly when there is no reason.
        Assert.Equal((reason is null, reason), (included, why));
    }

    /// <summary>
    /// Cancelled wins over every payment and shipping status, and Complete wins over Delivered.
    /// Shipped or Delivered gives 4 even when unpaid, partial shipping gives 3 only while the order
    /// is not complete, and payment 35 also counts as paid. Processing alone gives 2, and Pending
    /// with payment 20 gives 1.
    /// </summary>
    [Theory]
    [InlineData(OrderStatus.Cancelled, 30, ShippingStatus.Delivered, 8)]
    [InlineData(OrderStatus.Complete, 30, ShippingStatus.Delivered, 7)]
    [InlineData(OrderStatus.Processing, 30, ShippingStatus.Shipped, 4)]
    [InlineData(OrderStatus.Processing, 10, ShippingStatus.Delivered, 4)]
    [InlineData(OrderStatus.Processing, 30, ShippingStatus.PartiallyShipped, 3)]
    [InlineData(OrderStatus.Pending, 35, ShippingStatus.NotYetShipped, 3)]
    [InlineData(OrderStatus.Processing, 20, ShippingStatus.NotYetShipped, 2)]
    [InlineData(OrderStatus.Pending, 20, ShippingStatus.NotYetShipped, 1)]
    public async Task BillbeeStateTakesCancelledCompleteShippedPaidProcessingInThatOrder(OrderStatus status, int payment, ShippingStatus shipping, int state)
    {
        var order = new Order { OrderStatus = status, PaymentStatusId = payment, ShippingStatus = shipping };
        Assert.Equal(state, await host.Use(sp => Task.FromResult(sp.GetRequiredService<BillbeeOrderBuilder>().GetBillbeeState(order, new BillbeeIntegrationSettings()))));
    }

    /// <summary>
    /// The rate comes from the line's incl/excl prices, for example 11.90/10.00 gives 19. For
    /// 10.70/10.00 it snaps to the 7 listed in the order's TaxRates, while 10.73/10.00 keeps 7.3.
    /// </summary>
    [Theory]
    [InlineData(11.90, 10.00, "19:1.90;", 0, 19, 0)]
    [InlineData(23.81, 20.00, "19:3.81;", 0, 19, 0)]
    [InlineData(10.70, 10.00, "19:0;7:0.70;", 0, 7, 0)]
    [InlineData(10.73, 10.00, "7:0.73;", 0, 7.3, 0)]
    [InlineData(10.00, 10.00, "", 0, 0, 0)]
    [InlineData(11.90, 10.00, "19:1.90;", 0.50, 19, 0.50)]
    [InlineData(11.90, 10.00, "19:1.90;", -0.50, 19, -0.50)]
    [InlineData(11.90, 10.00, "19:1.90;", 0.004, 19, 0)]
    public async Task TaxRatesSnapToTheOrdersRatesAndTheRestGoesToAnAdjustmentLine(double inclTax, double exclTax, string taxRates, double offset, double rate, double adjustment)
    {
        // The total is the subtotal plus 4.90 plus the offset, so only the offset is left
        // unexplained and must become the adjustment.
        var order = await host.AddOrderAsync(o => (o.OrderSubtotalInclTax, o.OrderTotal, o.TaxRates) = ((decimal)inclTax, (decimal)inclTax + 4.90m + (decimal)offset, taxRates));
        // The item prices are written straight to the table with LinqToDB so that they match the
        // chosen incl/excl pair.
        await host.Use(async sp => { await sp.GetRequiredService<Nop.Data.IRepository<OrderItem>>().Table.Where(i => i.OrderId == order.Id)
            .Set(i => i.UnitPriceInclTax, (decimal)inclTax).Set(i => i.PriceInclTax, (decimal)inclTax).Set(i => i.PriceExclTax, (decimal)exclTax).UpdateAsync(); return 0; });

        // BuildOrderAsync returns the model together with the adjustment amount.
        var (model, amount) = await host.Use(async sp => await sp.GetRequiredService<BillbeeOrderBuilder>().BuildOrderAsync(order, await host.SettingsAsync()));

        Assert.Equal((decimal)rate, model.OrderProducts[0].TaxRate);
        Assert.Equal((decimal)adjustment, amount);
        // An adjustment adds exactly one extra line, and its unit price is the adjustment. An
        // offset of 0.004 is below a cent and adds nothing.
        Assert.Equal(adjustment == 0 ? 1 : 2, model.OrderProducts.Count);
        Assert.Equal((decimal)adjustment, model.OrderProducts.Skip(1).SingleOrDefault()?.UnitPrice ?? 0m);
    }

    /// <summary>
    /// The house number is taken from the end of the text, or from the start as in "350 5th
    /// Avenue". A trailing letter, even one after a space as in "4 b", stays with the number, while
    /// digits inside the street name such as "17." stay in the street. Text without a number keeps
    /// everything as the street, and blank text gives two empty strings.
    /// </summary>
    [Theory]
    [InlineData("Hauptstraße 12a", "Hauptstraße", "12a")]
    [InlineData("Am Markt 3", "Am Markt", "3")]
    [InlineData("Straße des 17. Juni 4 b", "Straße des 17. Juni", "4 b")]
    [InlineData("350 5th Avenue", "5th Avenue", "350")]
    [InlineData("Marktplatz", "Marktplatz", "")]
    [InlineData("  ", "", "")]
    public void StreetIsSplitFromTheHouseNumber(string address1, string street, string number)
    {
        Assert.Equal((street, number), BillbeeMappingHelper.SplitStreet(address1));
    }

    /// <summary>
    /// "Z", no zone and an explicit offset all come out as UTC wall-clock time, so +01:00 moves
    /// 10:30 back to 09:30. Seven fractional digits are kept, and pure digits are read as Unix
    /// seconds. Words and empty text fail.
    /// </summary>
    [Theory]
    [InlineData("2026-12-14T09:30:00Z", "2026-12-14T09:30:00.0000000")]
    [InlineData("2026-12-14 09:30:00", "2026-12-14T09:30:00.0000000")]
    [InlineData("2026-12-14T10:30:00+01:00", "2026-12-14T09:30:00.0000000")]
    [InlineData("2026-12-14 09:30:00.1234567 +00:00", "2026-12-14T09:30:00.1234567")]
    [InlineData("1797240600", "2026-12-14T09:30:00.0000000")]
    [InlineData("yesterday", null)]
    [InlineData("", null)]
    public void DatesAreParsedAsUtc(string text, string utc)
    {
        var parsed = BillbeeMappingHelper.TryParseUtcDate(text, out var value);
        // A fixed format makes the comparison independent of culture.
        Assert.Equal(utc, parsed ? value.ToString("yyyy-MM-ddTHH:mm:ss.fffffff") : null);
        // Every parsed value must carry DateTimeKind.Utc.
        Assert.True(!parsed || value.Kind == DateTimeKind.Utc);
    }

    /// <summary>
    /// Both comma and dot are accepted as the decimal separator. When both appear, the cases show
    /// the last one is the decimal mark and the other is a thousands separator, for example
    /// "1.234,56" and "1,234.56" both give 1234.56. Surrounding spaces are ignored.
    /// </summary>
    [Theory]
    [InlineData("5", 5.0)]
    [InlineData(" 7 ", 7.0)]
    [InlineData("12,5", 12.5)]
    [InlineData("12.5", 12.5)]
    [InlineData("1.234,56", 1234.56)]
    [InlineData("1,234.56", 1234.56)]
    [InlineData("-3", -3.0)]
    [InlineData("abc", null)]
    [InlineData("", null)]
    public void DecimalsAreParsedInEitherNotation(string text, double? number)
    {
        Assert.Equal((decimal?)number, BillbeeMappingHelper.TryParseDecimal(text, out var value) ? value : null);
    }

    /// <summary>
    /// An explicit mapping entry wins, and its name is matched case-insensitively. Without one, a
    /// known system name such as Stripe is guessed (105). Otherwise the configured default is used,
    /// and 22 when the default is 0. Malformed entries such as "x" or a missing name are ignored.
    /// </summary>
    [Theory]
    [InlineData("Payments.Manual", "Payments.Manual = 4", 22, 4)]
    [InlineData("payments.manual", "Payments.Manual = 4", 22, 4)]
    [InlineData("Payments.Stripe", "Payments.Stripe = 26", 22, 26)]
    [InlineData("Payments.Stripe", "", 22, 105)]
    [InlineData("Payments.Unknown", "Payments.Unknown = x; = 3", 25, 25)]
    [InlineData("Payments.Unknown", "", 0, 22)]
    [InlineData(null, "", 25, 25)]
    public void PaymentTypeIsMappedThenGuessedThenDefaulted(string systemName, string mapping, int defaultId, int typeId)
    {
        var settings = new BillbeeIntegrationSettings { PaymentMethodMapping = mapping, DefaultPaymentTypeId = defaultId };
        Assert.Equal(typeId, BillbeeMappingHelper.GetPaymentTypeId(systemName, settings));
    }

    /// <summary>
    /// Null takes the plug-in's default mapping. Custom entries are trimmed around ':'. An unknown
    /// action number such as 9, an unmapped state or a malformed entry gives None without failing.
    /// </summary>
    [Theory]
    [InlineData(3, null, BillbeeStateAction.MarkAsPaid)]
    [InlineData(4, null, BillbeeStateAction.MarkAsShipped)]
    [InlineData(8, null, BillbeeStateAction.Cancel)]
    [InlineData(5, null, BillbeeStateAction.OrderNote)]
    [InlineData(1, null, BillbeeStateAction.None)]
    [InlineData(7, " 7 : 4 ", BillbeeStateAction.MarkAsDelivered)]
    [InlineData(7, "7:9", BillbeeStateAction.None)]
    [InlineData(6, "7:4;x", BillbeeStateAction.None)]
    public void StateActionIsTheConfiguredOne(int stateId, string mapping, BillbeeStateAction action)
    {
        var settings = new BillbeeIntegrationSettings { InboundStateActions = mapping ?? BillbeeIntegrationDefaults.DefaultInboundStateActions };
        Assert.Equal(action, BillbeeMappingHelper.GetStateAction(stateId, settings));
    }

    /// <summary>
    /// A missing, zero or non-numeric request falls back to MaxPageSize. Larger requests are cut to
    /// MaxPageSize, and never above 250 even when the maximum is higher ("500" with 1000 gives
    /// 250). A maximum of 0 still yields at least 1.
    /// </summary>
    [Theory]
    [InlineData(null, 100, 100)]
    [InlineData(null, 20, 20)]
    [InlineData("50", 100, 50)]
    [InlineData("500", 100, 100)]
    [InlineData("500", 1000, 250)]
    [InlineData("0", 100, 100)]
    [InlineData("abc", 100, 100)]
    [InlineData("5", 0, 1)]
    public void PageSizeIsClamped(string requested, int maxPageSize, int pageSize)
    {
        // GetPageSize is private and static, so it is reached by reflection with the request
        // string and the settings as arguments.
        var getPageSize = typeof(BillbeeShopApiService).GetMethod("GetPageSize", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(pageSize, getPageSize.Invoke(null, [requested, new BillbeeIntegrationSettings { MaxPageSize = maxPageSize }]));
    }

    /// <summary>
    /// None keeps nothing and ErrorsOnly keeps only errors. ChangesAndErrors keeps errors plus
    /// information entries flagged as changes, and All keeps every entry.
    /// </summary>
    [Theory]
    [InlineData(IntegrationLogMode.None, BillbeeLogLevel.Error, true, false)]
    [InlineData(IntegrationLogMode.ErrorsOnly, BillbeeLogLevel.Error, false, true)]
    [InlineData(IntegrationLogMode.ErrorsOnly, BillbeeLogLevel.Information, true, false)]
    [InlineData(IntegrationLogMode.ChangesAndErrors, BillbeeLogLevel.Error, false, true)]
    [InlineData(IntegrationLogMode.ChangesAndErrors, BillbeeLogLevel.Information, true, true)]
    [InlineData(IntegrationLogMode.ChangesAndErrors, BillbeeLogLevel.Information, false, false)]
    [InlineData(IntegrationLogMode.All, BillbeeLogLevel.Information, false, true)]
    public async Task LogModeDecidesWhatIsKept(IntegrationLogMode mode, BillbeeLogLevel level, bool isChange, bool kept)
    {
        // A GUID-based action name makes the later row count see only this case's entry.
        var action = "Mode" + Guid.NewGuid().ToString("N")[..20];
        await host.Use(async sp => { await sp.GetRequiredService<IBillbeeLogService>().LogAsync(new BillbeeIntegrationSettings { LogMode = mode }, 1,
            BillbeeLogDirection.Inbound, action, level, "mode probe", isChange: isChange); return 0; });

        Assert.Equal(kept ? 1 : 0, (await host.RowsAsync<BillbeeLog>(l => l.Action == action)).Count);
    }

    /// <summary>
    /// Values of personal fields (email, phone, names, company, address parts, nick name, VAT id
    /// and nested comments in arrays) must vanish. Keys and business values such as order_id and
    /// ship_cost remain. The whole company value is masked, including the part after its comma.
    /// </summary>
    [Theory]
    [InlineData("{\"email\":\"eva@example.com\",\"order_id\":\"5\"}", "\"email\"|\"order_id\":\"5\"", "eva@example.com")]
    [InlineData("{\"phone1\":\"+49 221 555\",\"ship_cost\":4.9}", "\"phone1\"|\"ship_cost\":4.9", "+49 221 555")]
    [InlineData("{\"invoice_address\":{\"firstname\":\"Eva\",\"lastname\":\"Kowalski\",\"company\":\"Kowa, Nowak GmbH\",\"country_code\":\"DE\"}}", "\"lastname\"|\"country_code\":\"DE\"", "Eva|Kowalski|Nowak GmbH")]
    [InlineData("{\"street\":\"Lindenweg\",\"housenumber\":\"7b\",\"address2\":\"Hof\",\"postcode\":\"50667\",\"city\":\"Köln\"}", "\"city\"", "Lindenweg|7b|Hof|50667|Köln")]
    [InlineData("{\"nick_name\":\"eva77\",\"vat_id\":\"DE123\",\"order_history\":[{\"comment\":\"ring twice\"}]}", "\"order_history\"", "eva77|DE123|ring twice")]
    public void RedactionMasksPersonalDataAndKeepsTheRest(string text, string kept, string masked)
    {
        // Each '|'-separated part is checked on its own.
        var redacted = BillbeeLogRedactor.Redact(text);
        Assert.All(kept.Split('|'), part => Assert.Contains(part, redacted));
        Assert.All(masked.Split('|'), part => Assert.DoesNotContain(part, redacted));
    }

    /// <summary>
    /// AvailableStock "4.7" is cut to 4, not rounded to 5. In a warehouse the reserved quantity is
    /// added back, so 4 + 2 gives 6. A history row is written only when the stock really changes.
    /// Unmanaged stock, a plain id for a product managed by attributes, a product with no warehouse
    /// rows, disabled sync and test mode all leave 10 and write no history, yet still report
    /// success.
    /// </summary>
    [Theory]
    [InlineData("dont manage", 10, 0)]
    [InlineData("unchanged", 10, 0)]
    [InlineData("combination", 4, 1)]
    [InlineData("no combination", 10, 0)]
    [InlineData("warehouse", 6, 1)]
    [InlineData("pinned warehouse", 6, 1)]
    [InlineData("no warehouse", 10, 0)]
    [InlineData("disabled", 10, 0)]
    [InlineData("test mode", 10, 0)]
    public async Task StockIsSetPerInventoryMethod(string @case, int stock, int history)
    {
        var method = @case switch { "dont manage" => ManageInventoryMethod.DontManageStock, "combination" or "no combination" => ManageInventoryMethod.ManageStockByAttributes, _ => ManageInventoryMethod.ManageStock };
        // The last argument turns on multiple warehouses for every case whose name contains
        // "warehouse", including "no warehouse".
        var product = await host.AddProductAsync(method, 10, @case.Contains("warehouse"));
        var combination = method == ManageInventoryMethod.ManageStockByAttributes ? await host.InsertAsync(new ProductAttributeCombination { ProductId = product.Id, StockQuantity = 10 }) : null;
        // An extra row in warehouse 1 checks that the StockWarehouseId setting, 2, selects the row
        // that changes.
        if (@case == "pinned warehouse")
            await host.InsertAsync(new ProductWarehouseInventory { ProductId = product.Id, WarehouseId = 1, StockQuantity = 10 });
        var inventory = @case is "warehouse" or "pinned warehouse"
            ? await host.InsertAsync(new ProductWarehouseInventory { ProductId = product.Id, WarehouseId = 2, StockQuantity = 8, ReservedQuantity = 2 }) : null;
        var settings = new BillbeeIntegrationSettings { StockSyncEnabled = @case != "disabled", TestMode = @case == "test mode", AllStoresInOneConnection = true,
            StockWarehouseId = @case == "pinned warehouse" ? 2 : 0 };

        var result = await host.Use(async sp => await sp.GetRequiredService<IBillbeeStockService>().SetStockAsync(await host.StoreAsync(), settings,
            HostFixture.Params("ProductId", @case == "combination" ? $"{product.Id}-{combination.Id}" : product.Id.ToString(), "AvailableStock", @case == "unchanged" ? "10" : "4.7")));

        Assert.True(result.IsSuccess);
        // The stock is read from the row that should have changed: the warehouse inventory, then
        // the combination, then the product.
        Assert.Equal(stock, inventory is not null ? (await host.RowsAsync<ProductWarehouseInventory>(i => i.Id == inventory.Id))[0].StockQuantity
            : combination is not null && @case == "combination" ? (await host.RowsAsync<ProductAttributeCombination>(c => c.Id == combination.Id))[0].StockQuantity
            : (await host.RowsAsync<Product>(p => p.Id == product.Id))[0].StockQuantity);
        Assert.Equal(history, (await host.RowsAsync<StockQuantityHistory>(h => h.ProductId == product.Id)).Count);
    }

    /// <summary>
    /// The mapping links states to actions. The expected results show state 3 marks the order paid,
    /// state 7 marks it delivered and adds one shipment, and state 8 cancels it, while state 1 only
    /// writes a note. Test mode notes the state without changing the order, and with
    /// ApplyOrderStates off neither the order nor the notes change.
    /// </summary>
    [Theory]
    [InlineData(1, false, true, "Processing/Pending/NotYetShipped/0", "Billbee: state")]
    [InlineData(3, false, true, "Processing/Paid/NotYetShipped/0", "Billbee: state")]
    [InlineData(7, false, true, "Processing/Pending/Delivered/1", "Billbee: state")]
    [InlineData(8, false, true, "Cancelled/Pending/NotYetShipped/0", "Billbee: state")]
    [InlineData(8, true, true, "Processing/Pending/NotYetShipped/0", "test mode")]
    [InlineData(8, false, false, "Processing/Pending/NotYetShipped/0", null)]
    public async Task StateActionsChangeTheOrderButNotInTestModeOrWithMappingOff(int stateId, bool testMode, bool apply, string expected, string note)
    {
        var order = await host.AddOrderAsync();
        var settings = new BillbeeIntegrationSettings { InboundStateActions = "1:1;3:2;4:3;7:4;8:5", TestMode = testMode, ApplyOrderStates = apply };

        await host.Use(async sp => await sp.GetRequiredService<IBillbeeOrderStateService>().SetOrderStateAsync(await host.StoreAsync(), settings,
            HostFixture.Params("OrderId", order.Id.ToString(), "NewStateId", stateId.ToString())));

        var changed = (await host.RowsAsync<Order>(o => o.Id == order.Id))[0];
        var shipments = (await host.RowsAsync<Shipment>(s => s.OrderId == order.Id)).Count;
        Assert.Equal(expected, $"{changed.OrderStatus}/{changed.PaymentStatus}/{changed.ShippingStatus}/{shipments}");
        // The received state id is stored on the sync row in every case, including test mode and
        // mapping off.
        Assert.Equal(stateId, (await host.RowsAsync<BillbeeOrderSync>(r => r.OrderId == order.Id))[0].BillbeeStateId);
        var notes = await host.RowsAsync<OrderNote>(n => n.OrderId == order.Id);
        if (note is null)
            Assert.Empty(notes);
        else
            Assert.Contains(notes, n => n.Note.Contains(note, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A sync row created beforehand by GetOrCreateAsync must not count as a send, so both variants
    /// expect a count of 1 after the first send.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task MarkSentKeepsTheFirstTimeMovesTheLastAndCounts(bool rowBefore)
    {
        var order = await host.AddOrderAsync();
        // Each send runs in its own host.Use call and reads the sync row back from storage.
        async Task<BillbeeOrderSync> SendAsync() => await host.Use(async sp =>
        {
            var sync = sp.GetRequiredService<IBillbeeOrderSyncService>();
            await sync.MarkSentAsync([order]);
            return await sync.GetByOrderIdAsync(order.Id);
        });
        if (rowBefore)
            await host.Use(sp => sp.GetRequiredService<IBillbeeOrderSyncService>().GetOrCreateAsync(order));

        var first = await SendAsync();
        // The delay gives the second send a later timestamp than the first.
        await Task.Delay(20);
        var second = await SendAsync();

        // The first send sets FirstSentOnUtc and LastSentOnUtc to the same time. The second send
        // keeps FirstSentOnUtc, raises the count to 2 and moves LastSentOnUtc forward.
        Assert.Equal((1, first.LastSentOnUtc), (first.SentCount, first.FirstSentOnUtc));
        Assert.Equal((2, first.FirstSentOnUtc), (second.SentCount, second.FirstSentOnUtc));
        Assert.True(second.LastSentOnUtc > first.LastSentOnUtc);
    }
}
