/*
 * Drives the plug-in's admin side through the host's HTTP client. It posts form fields or requests
 * pages on the settings, log, order and task routes, then checks the returned HTML or JSON text
 * and reads rows back through the fixture to confirm what was stored. The class is in an xUnit
 * collection, so its tests run one after another on one shared HostFixture and one database. For
 * that reason each test makes its own orders and rows, or marks them with unique text, and never
 * counts rows it did not make. The one exception is ClearAll, which deletes every log row. The
 * trial test puts back the setting it changes in a finally block.
 */
using MelveVo.Plugin.Misc.BillbeeIntegration;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Shipping;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace BillbeeIntegration.Tests;

/// <summary>
/// Jobs 14-22: the admin pages, the order card, the task, change tracking, the licence and the debug log file.
/// </summary>
[Collection(nameof(HostCollection))]
public class AdminTests(HostFixture host)
{
    /// <summary>
    /// This relative URL serves both the GET of the page and every POST to it. Each post picks its
    /// action by a submit field whose name and value are the same, such as "save", "generatekey" or
    /// "testrestconnection".
    /// </summary>
    private const string Configure = "Admin/BillbeeIntegrationSettings/Configure";

    /// <summary>
    /// The pairs are read as alternating name and value, so ("SecretKey", "k", "save", "save")
    /// becomes {SecretKey: k, save: save}. A repeated name keeps its last value, and an odd count
    /// throws on pairs[i + 1]. The body is returned whatever the status code, because the callers
    /// check only its text.
    /// </summary>
    private async Task<string> PostAsync(string url, params string[] pairs)
    {
        var fields = new Dictionary<string, string>();
        for (var i = 0; i < pairs.Length; i += 2)
            fields[pairs[i]] = pairs[i + 1];
        using var response = await host.Client.PostAsync(url, new FormUrlEncodedContent(fields));
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// This takes the first ScheduleTask row of the plug-in's task type, and indexing [0] throws if
    /// there is none. It requests the admin RunNow page and returns the HTTP status as an int for
    /// the tests to compare with 200.
    /// </summary>
    private async Task<int> RunTaskAsync()
    {
        var task = (await host.RowsAsync<ScheduleTask>(t => t.Type == BillbeeIntegrationDefaults.TaskType))[0];
        return (int)(await host.Client.GetAsync($"Admin/ScheduleTask/RunNow/{task.Id}")).StatusCode;
    }

    /// <summary>
    /// This reads the plug-in's sync row for the order through a repository that host.Use resolves.
    /// SingleOrDefault gives null when there is no row and throws if two rows share the OrderId.
    /// </summary>
    private Task<BillbeeOrderSync> RowAsync(Order order) => host.Use(async sp => (await sp.GetRequiredService<Nop.Data.IRepository<BillbeeOrderSync>>()
        .GetAllAsync(q => q.Where(r => r.OrderId == order.Id))).SingleOrDefault());

    /// <summary>
    /// This builds a sync row that has been waiting for tracking since `hours` ago. The maintenance
    /// test uses 1 and 25 on either side of the 24 hours in its name, and the trial test uses 30.
    /// </summary>
    private static BillbeeOrderSync Pending(Order order, int hours) => new()
    {
        OrderId = order.Id, StoreId = 1, TrackingPending = true, TrackingPendingSinceUtc = DateTime.UtcNow.AddHours(-hours),
        ChangedOnUtc = DateTime.UtcNow, CreatedOnUtc = DateTime.UtcNow
    };

    [Fact]
    public async Task ConfigurationPageShowsSettingsAndLicenceValidatesSavesAndGeneratesAKey()
    {
        var key = (await host.SettingsAsync()).SecretKey;
        var page = await host.Client.GetStringAsync(Configure);
        Assert.Contains(key, page);
        Assert.Contains("Unregistered (trial)", page);
        // The trial end date, as the plug-in formats it, must appear on the page as it stands.
        Assert.Contains((await host.Use(sp => Task.FromResult(sp.GetRequiredService<TestDataPlugin>().GetTrialPeriodEnd()))), page);
        //the shop's payment methods of the host's configuration
        Assert.Contains("PayPal Standard (Payments.PayPalStandard)", page);

        // The posts below change stored settings, so they run as the body of WithSettingsAsync,
        // here with an empty change.
        await host.WithSettingsAsync(_ => { }, async () =>
        {
            // A key that fails validation must give the error text and not the saved message.
            Assert.Contains("The key is not valid.", await PostAsync(Configure, "SecretKey", "short!", "MaxPageSize", "50", "save", "save"));
            // PaymentMappings[0].SystemName and PaymentMappings[0].TypeId bind the first element
            // of a list by MVC's indexed form names. The GetOrder check below expects 3 as
            // payment_method, so this saved mapping must reach the export.
            Assert.Contains("The settings were saved.", await PostAsync(Configure, "Enabled", "true", "SecretKey", key, "MaxPageSize", "77",
                "PaymentMappings[0].SystemName", "Payments.CheckMoneyOrder", "PaymentMappings[0].TypeId", "3", "save", "save"));
            Assert.Equal(77, (await host.SettingsAsync()).MaxPageSize);
            var order = await host.AddOrderAsync();
            Assert.Equal(3, (int)JObject.Parse((await host.ApiAsync($"Action=GetOrder&OrderId={order.Id}")).Body)["payment_method"]);
            // The current key is posted with generatekey, and the stored key must then match
            // SecretKeyPattern and differ from it.
            Assert.Contains("A new key was generated.", await PostAsync(Configure, "SecretKey", key, "MaxPageSize", "50", "generatekey", "generatekey"));
            Assert.Matches(BillbeeIntegrationDefaults.SecretKeyPattern, (await host.SettingsAsync()).SecretKey);
            Assert.NotEqual(key, (await host.SettingsAsync()).SecretKey);
        });
    }

    [Theory]
    [InlineData("standin-api-password", "REST connection works. Shops in Billbee: Stand-in shop (nopCommerce), Stand-in marketplace")]
    [InlineData("wrong", "REST connection failed: HTTP 401")]
    public async Task RestConnectionTestShowsTheShopAccountsOrTheError(string password, string shown)
    {
        var key = (await host.SettingsAsync()).SecretKey;
        await host.WithSettingsAsync(_ => { }, async () => Assert.Contains(shown, await PostAsync(Configure, "SecretKey", key, "MaxPageSize", "100",
            "RestApiKey", "standin-api-key", "RestUserName", "standin@example.com", "RestApiPassword", password, "testrestconnection", "testrestconnection")));
    }

    [Fact]
    public async Task SelfTestRestoreResourcesAndExtendTrialFromTheConfigurationPage()
    {
        // The message must report HTTP 200 for the valid key with some count of orders, and later
        // HTTP 401 for an invalid key.
        var selfTest = JObject.Parse(await PostAsync("Admin/BillbeeIntegrationSettings/SelfTest"));
        Assert.True((bool)selfTest["success"], (string)selfTest["message"]);
        Assert.Matches("valid key HTTP 200 with [0-9]+ order.*invalid key HTTP 401", (string)selfTest["message"]);

        const string resource = BillbeeIntegrationDefaults.ResourcePrefix + "Configure.Title";
        // The resource is overwritten with "stale" in every language so that the restore can be
        // seen to replace it. The lambda returns 0 only to give Use a result.
        await host.Use(async sp => { await sp.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { [resource] = "stale" }); return 0; });
        Assert.Contains("The default texts were restored.", await PostAsync("Admin/BillbeeIntegrationSettings/RestoreDefaultResources"));
        // The one-argument GetResourceAsync reads in the current store's language, so this checks
        // the value the admin pages would show.
        Assert.Equal("Billbee integration", await host.Use(sp => sp.GetRequiredService<ILocalizationService>().GetResourceAsync(resource)));

        // The licence server in this setup refuses extensions, and the page must show that refusal
        // rather than fail.
        Assert.Contains("The licence server refused to extend the trial period.", await host.Client.GetStringAsync("Admin/BillbeeIntegrationSettings/ExtendTrial"));
    }

    /// <summary>
    /// Each case sets one filter. The probe row inserted below must be found with the first value
    /// of each pair and missed with the second. For example, CreatedFrom "-1" gives yesterday's
    /// date and finds the row, "1" gives tomorrow and misses it, and CreatedTo "-1" misses it.
    /// </summary>
    [Theory]
    [InlineData("DirectionId", "2", 1)]
    [InlineData("DirectionId", "1", 0)]
    [InlineData("LogLevelId", "30", 1)]
    [InlineData("LogLevelId", "20", 0)]
    [InlineData("SearchAction", "FilterProbe", 1)]
    [InlineData("SearchAction", "GetOrders", 0)]
    [InlineData("OrderId", "424242", 1)]
    [InlineData("OrderId", "1", 0)]
    [InlineData("StoreId", "1", 1)]
    [InlineData("StoreId", "2", 0)]
    [InlineData("CreatedFrom", "-1", 1)]
    [InlineData("CreatedFrom", "1", 0)]
    [InlineData("CreatedTo", "-1", 0)]
    public async Task LogListFilters(string filter, string value, int found)
    {
        // Searching for this unique text isolates the probe row from the other rows of the shared
        // database, so found counts only it.
        var text = "probe-" + Guid.NewGuid().ToString("N");
        await host.InsertAsync(new BillbeeLog { StoreId = 1, Direction = BillbeeLogDirection.Outbound, Action = "FilterProbe", LogLevel = BillbeeLogLevel.Error,
            OrderId = 424242, Message = text, CreatedOnUtc = DateTime.UtcNow });
        // The two date filters take a day offset, turned here into a local date in yyyy-MM-dd
        // form; the other filters post the value unchanged.
        if (filter.StartsWith("Created"))
            value = DateTime.Now.Date.AddDays(int.Parse(value)).ToString("yyyy-MM-dd");

        var list = JObject.Parse(await PostAsync("Admin/BillbeeIntegrationLog/LogList", "SearchText", text, filter, value, "Page", "1", "PageSize", "15"));

        // Data is the array of matching rows in the grid's JSON.
        Assert.Equal(found, list["Data"]!.Count());
    }

    [Fact]
    public async Task LogPagesListViewDeleteAndClear()
    {
        // Two rows are inserted so that deleting one can be shown to leave the other in place.
        var log = await host.InsertAsync(new BillbeeLog { StoreId = 1, Direction = BillbeeLogDirection.Inbound, Action = "GetOrder", LogLevel = BillbeeLogLevel.Warning,
            Message = "view-probe", Details = "details-probe", CreatedOnUtc = DateTime.UtcNow });
        var other = await host.InsertAsync(new BillbeeLog { StoreId = 1, Direction = BillbeeLogDirection.Inbound, Action = "GetOrder", LogLevel = BillbeeLogLevel.Warning,
            Message = "other-probe", CreatedOnUtc = DateTime.UtcNow });

        Assert.Contains("Billbee log", await host.Client.GetStringAsync("Admin/BillbeeIntegrationLog/List"));
        Assert.Contains("details-probe", await host.Client.GetStringAsync($"Admin/BillbeeIntegrationLog/View/{log.Id}"));
        Assert.Contains("were deleted", await PostAsync("Admin/BillbeeIntegrationLog/DeleteSelected", "selectedIds", log.Id.ToString()));
        Assert.Empty(await host.RowsAsync<BillbeeLog>(l => l.Id == log.Id));
        Assert.Single(await host.RowsAsync<BillbeeLog>(l => l.Id == other.Id));
        // ClearAll removes every log row, so the check below covers rows from any test, not only
        // these two.
        Assert.Contains("cleared", await PostAsync("Admin/BillbeeIntegrationLog/ClearAll"));
        Assert.Empty(await host.RowsAsync<BillbeeLog>(l => true));
    }

    [Fact]
    public async Task OrderCardShowsSyncStateTrackingAndWhyAnOrderIsNotIncluded()
    {
        var order = await host.AddOrderAsync();
        // The early creation date puts this order before the export start date, which the second
        // card must name as the reason for leaving it out.
        var old = await host.AddOrderAsync(o => o.CreatedOnUtc = new DateTime(2001, 1, 1));
        // LogMode All makes both API calls below write log rows, which the card must count as "Log
        // entries (2)".
        await host.WithSettingsAsync(s => s.LogMode = IntegrationLogMode.All, async () =>
        {
            await host.ApiAsync($"Action=AckOrder&OrderId={order.Id}");
            await host.ApiAsync($"Action=SetOrderState&OrderId={order.Id}&NewStateId=4&TrackingCode=TRK-16");
        });

        var card = await host.Client.GetStringAsync($"Admin/Order/Edit/{order.Id}");
        Assert.Contains("Acknowledged by Billbee", card);
        Assert.Contains("Shipped (4)", card);
        Assert.Contains("TRK-16", card);
        Assert.Contains("Included in the export", card);
        Assert.Contains("Log entries (2)", card);
        Assert.Contains("Not included in the export: Placed before the export start date", await host.Client.GetStringAsync($"Admin/Order/Edit/{old.Id}"));
    }

    [Fact]
    public async Task PreviewShowsTheOrdersJsonAndResendFlagsItForSync()
    {
        // A day-old order falls before the export start date, as the preview's "No - ..." line
        // must state.
        var order = await host.AddOrderAsync(o => o.CreatedOnUtc = DateTime.UtcNow.AddDays(-1));
        var preview = await host.Client.GetStringAsync($"Admin/BillbeeIntegrationOrder/Preview?orderId={order.Id}");
        Assert.Contains($"&quot;order_number&quot;: &quot;{order.CustomOrderNumber}&quot;", preview);
        Assert.Contains("Confirmed (2)", preview);
        Assert.Contains("No - The order was placed before the export start date.", preview);

        //placed before the start date, the order is sent again once flagged
        var mark = DateTime.UtcNow;
        await host.WithSettingsAsync(s => s.ExportFromDateUtc = null, async () =>
        {
            // Even with no start date set, the order is not listed until Resend flags it.
            Assert.Null(HostFixture.Find(await host.OrdersSinceAsync(mark), order));
            Assert.True((bool)JObject.Parse(await PostAsync("Admin/BillbeeIntegrationOrder/Resend", "orderId", order.Id.ToString()))["success"]);
            Assert.NotNull(HostFixture.Find(await host.OrdersSinceAsync(mark), order));
        });
    }

    [Fact]
    public async Task MaintenanceTaskAppliesFoundTrackingGivesUpAfter24HoursAndRemovesOldLog()
    {
        // The assertions expect the REST tracking lookup to return a number for order number "2"
        // and none for the other order.
        var found = await host.AddOrderAsync(o => o.CustomOrderNumber = "2");
        // The shipment already exists and is shipped, so the task must write the found number onto
        // it instead of creating one.
        var shipment = await host.InsertAsync(new Shipment { OrderId = found.Id, CreatedOnUtc = DateTime.UtcNow, ShippedDateUtc = DateTime.UtcNow });
        var lost = await host.AddOrderAsync();
        // One hour pending is still inside the waiting time, while 25 hours is past it, so the
        // second row must be given up with a warning.
        await host.InsertAsync(Pending(found, 1));
        await host.InsertAsync(Pending(lost, 25));
        // A 40-day-old log row must be deleted by the same task run.
        var old = await host.InsertAsync(new BillbeeLog { StoreId = 1, Direction = BillbeeLogDirection.Inbound, Action = "GetOrders", LogLevel = BillbeeLogLevel.Error,
            Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-40) });

        // The tuple assignment sets the REST credentials, the lookup switch and full logging in
        // one statement before the task runs.
        await host.WithSettingsAsync(s => (s.RestApiKey, s.RestUserName, s.RestApiPassword, s.UseRestTrackingLookup, s.LogMode)
            = ("standin-api-key", "standin@example.com", "standin-api-password", true, IntegrationLogMode.All), async () => Assert.Equal(200, await RunTaskAsync()));

        Assert.True(await RowAsync(found) is { TrackingPending: false, TrackingNumber: "1Z999AA10123456784" });
        Assert.Equal("1Z999AA10123456784", (await host.RowsAsync<Shipment>(s => s.Id == shipment.Id))[0].TrackingNumber);
        Assert.False((await RowAsync(lost)).TrackingPending);
        Assert.Contains(await host.RowsAsync<BillbeeLog>(l => l.OrderId == lost.Id), l => l.LogLevel == BillbeeLogLevel.Warning && l.Action == "Tracking");
        Assert.Empty(await host.RowsAsync<BillbeeLog>(l => l.Id == old.Id));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ChangesOutsideThePluginMarkTheOrderChangedItsOwnDoNot(bool shipment)
    {
        // The order is a day old, and the start date is cleared below so that it can be exported
        // at all.
        var order = await host.AddOrderAsync(o => o.CreatedOnUtc = DateTime.UtcNow.AddDays(-1));
        var mark = DateTime.UtcNow;
        await host.WithSettingsAsync(s => s.ExportFromDateUtc = null, async () =>
        {
            // With shipment, the plug-in's own API call sets state 4, otherwise state 3. That
            // change must not put the order into the changed list.
            Assert.Equal(200, (await host.ApiAsync($"Action=SetOrderState&OrderId={order.Id}&NewStateId={(shipment ? 4 : 3)}")).Status);
            Assert.Null(HostFixture.Find(await host.OrdersSinceAsync(mark), order));

            //the host's own edit on the order's page
            await PostAsync($"Admin/Order/Edit/{order.Id}", shipment ? "trackingNumber" : "orderStatus", shipment ? "HOST-1" : "Cancelled");
            Assert.NotNull(HostFixture.Find(await host.OrdersSinceAsync(mark), order));
        });
    }

    [Fact]
    public async Task SystemWarningsShowTheLicenceMessage()
    {
        Assert.Contains($"{PluginLog.SystemName} : Licence status: Unregistered", await host.Client.GetStringAsync("Admin/Common/Warnings"));
    }

    [Fact]
    public async Task DebugLogFileHoldsRequestsWithPersonalDataMaskedAndIsCleared()
    {
        var order = await host.AddOrderAsync();
        // With debug info on, the file is cleared first, so its text holds only the GetOrder
        // request made below.
        await host.WithSettingsAsync(s => s.showDebugInfo = true, async () =>
        {
            await PostAsync("Admin/BillbeeIntegrationSettings/ClearLogFile");
            Assert.Equal(200, (await host.ApiAsync($"Action=GetOrder&OrderId={order.Id}")).Status);

            using var file = await host.Client.GetAsync("Admin/BillbeeIntegrationSettings/GetLogFile");
            var text = await file.Content.ReadAsStringAsync();
            Assert.Equal("text/plain", file.Content.Headers.ContentType?.MediaType);
            Assert.Contains(order.CustomOrderNumber, text);
            // The order number must be in the file, while each of these personal values must be
            // absent, masked by the plug-in.
            foreach (var personal in new[] { "eva.kowalski@example.com", "Kowalski", "Eva", "Lindenweg", "50667", "+49 221 555" })
                Assert.DoesNotContain(personal, text);

            await PostAsync("Admin/BillbeeIntegrationSettings/ClearLogFile");
            // After clearing, GetLogFile must no longer answer with a text/plain file.
            Assert.NotEqual("text/plain", (await host.Client.GetAsync("Admin/BillbeeIntegrationSettings/GetLogFile")).Content.Headers.ContentType?.MediaType);
        });
    }

    [Fact]
    public async Task AfterTheTrialTheApiTaskAndResendAreBlockedAndThePageShowsIt()
    {
        var order = await host.AddOrderAsync();
        await host.InsertAsync(Pending(order, 30));
        // The licence status is read first, then the stored trial start is kept so that finally
        // can write it back.
        var start = await host.Use(async sp =>
        {
            await sp.GetRequiredService<TestDataPlugin>().GetLicenseStatusAsync();
            return await sp.GetRequiredService<ISettingService>().GetSettingByKeyAsync<string>(TestDataPlugin.TrialStartSettingKey);
        });
        Task SetStartAsync(string value) => host.Use(async sp => { await sp.GetRequiredService<ISettingService>().SetSettingAsync(TestDataPlugin.TrialStartSettingKey, value); return 0; });
        // A trial start 31 days back is what the assertions below treat as an expired trial.
        await SetStartAsync(DateTime.UtcNow.AddDays(-31).ToString("o"));
        try
        {
            // The API must refuse with 503. The task still answers 200 but must leave the tracking
            // row pending, Resend must report failure, and the page must say the trial expired.
            Assert.Equal(503, (await host.ApiAsync("Action=GetShippingProfiles")).Status);
            Assert.Equal(200, await RunTaskAsync());
            Assert.True((await RowAsync(order)).TrackingPending);
            Assert.False((bool)JObject.Parse(await PostAsync("Admin/BillbeeIntegrationOrder/Resend", "orderId", order.Id.ToString()))["success"]);
            Assert.Contains("Trial expired", await host.Client.GetStringAsync(Configure));
        }
        finally
        {
            // Restoring the setting in finally keeps later tests in the shared fixture on the
            // original trial, even when an assertion fails.
            await SetStartAsync(start);
        }
    }
}
