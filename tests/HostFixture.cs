using Host;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace BillbeeIntegration.Tests;

/// <summary>
/// The host example on a fresh SQLite file and App_Data, started once for all tests as README starts it.
/// </summary>
public class HostFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; }

    public HttpClient Client { get; private set; }

    public async Task InitializeAsync()
    {
        var appData = Path.Combine(AppContext.BaseDirectory, "App_Data");
        if (Directory.Exists(appData))
            Directory.Delete(appData, true);
        App = Program.Build(["--urls", "http://127.0.0.1:0", "--Host:Database", "App_Data/test.db"]);
        await Program.StartAsync(App);
        await App.StartAsync();
        Client = new HttpClient { BaseAddress = new Uri(App.Urls.First()) };
    }

    public AsyncServiceScope CreateScope() => App.Services.CreateAsyncScope();

    public async Task DisposeAsync() => await App.DisposeAsync();
}

[CollectionDefinition(nameof(HostCollection))]
public class HostCollection : ICollectionFixture<HostFixture>;
