/*
 * Starts the plugin's host once for every test. It deletes App_Data so the host installs on a
 * fresh SQLite database from the seed file, launches the separate REST process and the host each
 * on a free port, and waits until the REST process answers. The helpers all work through
 * short-lived DI scopes: Use opens one per call, settings go through ISettingService, rows are
 * read and inserted through IRepository, and ApiAsync calls the API over HTTP with a key computed
 * from the stored secret. WithSettingsAsync is how tests change settings; it restores the saved
 * copy afterwards so later tests see the original values.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using Host;
using MelveVo.Plugin.Misc.BillbeeIntegration;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;

namespace BillbeeIntegration.Tests;

/// <summary>
/// The host example on a fresh SQLite file and App_Data with README's example seed, and the REST stand-in, each on a
/// free port, started once for all tests as README starts them.
/// </summary>
public class HostFixture : IAsyncLifetime
{
    /// <summary>
    /// The REST process started in InitializeAsync; DisposeAsync kills it and waits for it to exit.
    /// </summary>
    private Process _rest;

    public WebApplication App { get; private set; }

    public HttpClient Client { get; private set; }

    public async Task InitializeAsync()
    {
        var baseDir = AppContext.BaseDirectory;
        // Removing App_Data makes the host install the plugin anew on an empty database on every
        // run.
        if (Directory.Exists(Path.Combine(baseDir, "App_Data")))
            Directory.Delete(Path.Combine(baseDir, "App_Data"), true);

        var restUrl = $"http://127.0.0.1:{FreePort()}";
        // The working directory comes from swapping the tests/bin segment of the base directory
        // for the REST project's bin segment, so both outputs must share the same configuration
        // and framework subfolders.
        _rest = Process.Start(new ProcessStartInfo("dotnet", ["BillbeeRest.dll", "--urls", restUrl])
        {
            WorkingDirectory = baseDir.Replace(Path.Combine("tests", "bin"), Path.Combine("stubs", "BillbeeRest", "bin"))
        });

        //the store's URL is the real address (self-test)
        var url = $"http://127.0.0.1:{FreePort()}";
        // The host gets the database path, the REST base URL, a task poll interval of 86400
        // seconds (one day, so the scheduled task stays idle during a run) and the seed file.
        App = Program.Build(["--urls", url, "--Host:Database", "App_Data/test.db", "--Host:BillbeeRestUrl", restUrl + "/api/v1/",
            "--Host:TaskPollSeconds", "86400", "--seed", Path.Combine(baseDir, "seed.json")]);
        // Program.StartAsync runs before the web app starts; InstallTests calls it again to rerun
        // install and update on the same app.
        await Program.StartAsync(App);
        await App.StartAsync();
        Client = new HttpClient { BaseAddress = new Uri(url) };

        // Polls up to 100 times at 100 ms, about 10 seconds; any HTTP answer ends the loop and
        // only connection failures retry, and after the last try the fixture goes on without an
        // error.
        for (var i = 0; i < 100; i++)
            try { await Client.GetAsync(restUrl + "/api/v1/ShopAccounts"); break; }
            catch (HttpRequestException) { await Task.Delay(100); }
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is read back; the listener is released on
        // return so the process can bind it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public AsyncServiceScope CreateScope() => App.Services.CreateAsyncScope();

    public async Task DisposeAsync()
    {
        // The host is disposed before the REST process is stopped.
        await App.DisposeAsync();
        _rest.Kill();
        await _rest.WaitForExitAsync();
    }

    /// <summary>
    /// Runs in a fresh scope of the host.
    /// </summary>
    public async Task<T> Use<T>(Func<IServiceProvider, Task<T>> action)
    {
        // Scoped services and the database connection live only for the action; its result is
        // returned after the scope ends.
        await using var scope = CreateScope();
        return await action(scope.ServiceProvider);
    }

    public Task<BillbeeIntegrationSettings> SettingsAsync()
        => Use(sp => sp.GetRequiredService<ISettingService>().LoadSettingAsync<BillbeeIntegrationSettings>());

    public Task<Store> StoreAsync() => Use(sp => sp.GetRequiredService<IRepository<Store>>().GetByIdAsync(1));

    /// <summary>
    /// Saves changed settings for the body and restores all of them afterwards.
    /// </summary>
    public async Task WithSettingsAsync(Action<BillbeeIntegrationSettings> change, Func<Task> body)
    {
        // Two separate loads: saved keeps the values to restore and changed gets the edit, so they
        // must be distinct objects.
        var saved = await SettingsAsync();
        var changed = await SettingsAsync();
        change(changed);
        await Use(async sp => { await sp.GetRequiredService<ISettingService>().SaveSettingAsync(changed); return 0; });
        // The restore in finally runs even when the body's assertions fail and writes back every
        // property, not only the edited ones.
        try { await body(); }
        finally { await Use(async sp => { await sp.GetRequiredService<ISettingService>().SaveSettingAsync(saved); return 0; }); }
    }

    /// <summary>
    /// Calls the shop API as Billbee does, with a key made from the registration key.
    /// </summary>
    public async Task<(int Status, string Body)> ApiAsync(string query, HttpContent form = null, string key = null, string basic = null)
    {
        // Unless a caller passes a key, such as a wrong one, a key is computed per call from the
        // stored secret and the current Unix seconds.
        key ??= BillbeeKeyAuthenticator.ComputeKey((await SettingsAsync()).SecretKey, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // A form makes the request a POST, otherwise it is a GET; the query is appended unescaped
        // after the escaped key.
        using var request = new HttpRequestMessage(form is null ? HttpMethod.Get : HttpMethod.Post,
            $"Plugins/BillbeeIntegration/Api?Key={Uri.EscapeDataString(key)}&{query}") { Content = form };
        if (basic is not null)
            request.Headers.TryAddWithoutValidation("Authorization", basic);
        using var response = await Client.SendAsync(request);
        // Status and body are returned for every status, so callers assert error codes themselves.
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// GetOrders as Billbee calls it, since a second before the time.
    /// </summary>
    public async Task<JObject> OrdersSinceAsync(DateTime utc)
    {
        // The format drops fractions of a second, so one second is subtracted first: an order
        // created at 10:00:00.700 gives StartDate 09:59:59 and stays inside the range.
        var (status, body) = await ApiAsync($"Action=GetOrders&PageSize=250&StartDate={Uri.EscapeDataString(utc.AddSeconds(-1).ToString("yyyy-MM-dd HH:mm:ss"))}");
        Assert.Equal(200, status);
        return JObject.Parse(body);
    }

    /// <summary>
    /// Matches on order_id as text; returns null when the order is not in the response.
    /// </summary>
    public static JToken Find(JObject response, Order order) => response["orders"]!.FirstOrDefault(o => (string)o["order_id"] == order.Id.ToString());

    /// <summary>
    /// Request parameters by name, as the API hands them to the services.
    /// </summary>
    public static Func<string, string> Params(params string[] pairs)
    {
        // Arguments come as name, value pairs; names compare case-insensitively, a later duplicate
        // overwrites an earlier one, and an unknown name yields null.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < pairs.Length; i += 2)
            values[pairs[i]] = pairs[i + 1];
        return name => values.GetValueOrDefault(name);
    }

    /// <summary>
    /// The query is materialised with ToListAsync before the scope closes.
    /// </summary>
    public Task<List<T>> RowsAsync<T>(Expression<Func<T, bool>> where) where T : Nop.Core.BaseEntity
        => Use(sp => sp.GetRequiredService<IRepository<T>>().Table.Where(where).ToListAsync());

    /// <summary>
    /// Inserts without publishing the entity event; the insert sets the entity's Id, which callers
    /// read right after.
    /// </summary>
    public Task<T> InsertAsync<T>(T entity) where T : Nop.Core.BaseEntity
        => Use(async sp => { await sp.GetRequiredService<IRepository<T>>().InsertAsync(entity, false); return entity; });

    /// <summary>
    /// An order of the seed's mug (1 x 11.90 incl. 19 % tax, shipping 4.90) placed now by a new customer address.
    /// </summary>
    public async Task<Order> AddOrderAsync(Action<Order> edit = null, string address1 = "Lindenweg 7b")
    {
        // Every order gets its own new address row, used for both billing and shipping.
        var address = await InsertAsync(new Address { FirstName = "Eva", LastName = "Kowalski", Email = "eva.kowalski@example.com",
            CountryId = 1, City = "Köln", Address1 = address1, ZipPostalCode = "50667", PhoneNumber = "+49 221 555" });
        // Totals agree: 11.90 subtotal plus 4.90 shipping is 16.80, with 1.90 tax at 19 % on 10.00
        // net; the custom number is T plus eight hex digits from a new GUID.
        var order = new Order
        {
            StoreId = 1, CustomerId = 2, BillingAddressId = address.Id, ShippingAddressId = address.Id, OrderStatusId = 20,
            ShippingStatusId = 20, PaymentStatusId = 10, PaymentMethodSystemName = "Payments.CheckMoneyOrder", CustomerCurrencyCode = "EUR",
            CurrencyRate = 1, OrderSubtotalInclTax = 11.90m, OrderShippingInclTax = 4.90m, OrderTax = 1.90m, OrderTotal = 16.80m,
            TaxRates = "19:1.90;", CustomerLanguageId = 1, ShippingMethod = "Ground", CreatedOnUtc = DateTime.UtcNow,
            CustomOrderNumber = "T" + Guid.NewGuid().ToString("N")[..8]
        };
        // Edits apply before the insert, so a caller can change any field, including totals and
        // creation date.
        edit?.Invoke(order);
        await InsertAsync(order);
        // The single mug item is inserted after the order so it can use the order's new Id.
        await InsertAsync(new OrderItem { OrderId = order.Id, ProductId = 1, Quantity = 1, UnitPriceInclTax = 11.90m, PriceInclTax = 11.90m, PriceExclTax = 10m });
        return order;
    }

    public Task<Product> AddProductAsync(ManageInventoryMethod method, int stock = 10, bool warehouses = false)
        => InsertAsync(new Product { ProductTypeId = 5, Name = "Test product", Sku = "P" + Guid.NewGuid().ToString("N")[..8], ManageInventoryMethod = method,
            UseMultipleWarehouses = warehouses, StockQuantity = stock, Price = 10, Published = true, IsShipEnabled = true, TaxCategoryId = 1 });
}

/// <summary>
/// Every test class in this collection shares the one HostFixture instance, and xUnit runs them one
/// after another, which the shared database and settings rely on.
/// </summary>
[CollectionDefinition(nameof(HostCollection))]
public class HostCollection : ICollectionFixture<HostFixture>;
