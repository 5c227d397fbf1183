// Host example (stand-in for nopCommerce): the database's first start, the plug-in's install, update and uninstall,
// and the running of schedule tasks.
using System.Reflection;
using LinqToDB;
using LinqToDB.Data;
using MelveVo.Plugin.Misc.BillbeeIntegration;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace Host;

public class HostState(string connectionString, Assembly pluginAssembly)
{
    public Assembly PluginAssembly => pluginAssembly;

    /// <summary>
    /// Creates the stand-in's tables; on the first start adds the base rows of a shop and loads the seed file.
    /// </summary>
    public async Task PrepareDatabaseAsync(IServiceProvider services, string storeUrl, string seedPath)
    {
        NopDataInstaller.CreateTables(connectionString);

        using var dataConnection = new NopDataConnection(connectionString);
        if (dataConnection.GetTable<Store>().Any())
            return;

        var languageId = await dataConnection.InsertWithInt32IdentityAsync(new Language { Name = "English", DisplayOrder = 1 });
        await dataConnection.InsertAsync(new Store { Name = "Host example store", Url = storeUrl, DefaultLanguageId = languageId });
        //the host's own text the plug-in's log filters read
        await dataConnection.InsertAsync(new LocaleStringResource { LanguageId = languageId, ResourceName = "Admin.Common.All", ResourceValue = "All" });
        var currencyId = await dataConnection.InsertWithInt32IdentityAsync(new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 1 });
        await dataConnection.InsertAsync(new Country { Name = "Germany", TwoLetterIsoCode = "DE" });
        await dataConnection.InsertAsync(new Customer { Username = "admin", Email = "admin@example.com" });

        await using (var scope = services.CreateAsyncScope())
        {
            var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
            await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = currencyId });
            await settingService.SaveSettingAsync(new LocalizationSettings { DefaultAdminLanguageId = languageId });
        }

        if (!string.IsNullOrEmpty(seedPath))
            LoadSeed(dataConnection, Path.GetFullPath(seedPath));
    }

    /// <summary>
    /// The seed file: an object whose names are entity classes of the stand-in (Product, Order, OrderItem, Address, ...)
    /// and whose values are arrays of rows with their ids.
    /// </summary>
    private static void LoadSeed(DataConnection dataConnection, string seedPath)
    {
        var entityTypes = typeof(BaseEntity).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(BaseEntity))).ToDictionary(type => type.Name);
        var bulkCopy = typeof(HostState).GetMethod(nameof(BulkCopy), BindingFlags.NonPublic | BindingFlags.Static)!;
        foreach (var (name, rows) in JObject.Parse(File.ReadAllText(seedPath)))
        {
            if (!entityTypes.TryGetValue(name, out var entityType))
                throw new InvalidOperationException($"Seed file {seedPath}: no entity {name}");
            bulkCopy.MakeGenericMethod(entityType).Invoke(null, [dataConnection, rows]);
        }
    }

    private static void BulkCopy<TEntity>(DataConnection dataConnection, JToken rows) where TEntity : BaseEntity
        => dataConnection.BulkCopy(new BulkCopyOptions { KeepIdentity = true }, rows.ToObject<List<TEntity>>());

    private static async Task<PluginDescriptor> GetDescriptorAsync(IServiceProvider services)
        => await services.GetRequiredService<IPluginService>().GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName)
            ?? throw new InvalidOperationException($"No plugin.json of {PluginLog.SystemName} under Plugins/");

    /// <summary>
    /// Installs the plug-in on the first start (migrations, InstallAsync) and updates it when plugin.json's version is newer.
    /// </summary>
    public async Task InstallOrUpdateAsync(IServiceProvider services)
    {
        await using var scope = services.CreateAsyncScope();
        EngineContext.Current.ScopeServiceProvider = scope.ServiceProvider;
        var pluginService = scope.ServiceProvider.GetRequiredService<IPluginService>();
        var descriptor = await GetDescriptorAsync(scope.ServiceProvider);
        var plugin = scope.ServiceProvider.GetRequiredService<BillbeeIntegrationPlugin>();
        plugin.PluginDescriptor = descriptor;

        if (!descriptor.Installed)
        {
            scope.ServiceProvider.GetRequiredService<MigrationManager>().ApplyUpMigrations(pluginAssembly);
            await plugin.InstallAsync();
            await pluginService.SetInstalledVersionAsync(descriptor.SystemName, descriptor.Version);
        }
        else if (decimal.Parse(descriptor.Version, System.Globalization.CultureInfo.InvariantCulture)
            > decimal.Parse(descriptor.InstalledVersion, System.Globalization.CultureInfo.InvariantCulture))
        {
            scope.ServiceProvider.GetRequiredService<MigrationManager>().ApplyUpMigrations(pluginAssembly);
            await plugin.UpdateAsync(descriptor.InstalledVersion, descriptor.Version);
            await pluginService.SetInstalledVersionAsync(descriptor.SystemName, descriptor.Version);
        }
    }

    /// <summary>
    /// Uninstalls the plug-in: UninstallAsync, then the migrations' Down.
    /// </summary>
    public async Task UninstallAsync(IServiceProvider services)
    {
        var descriptor = await GetDescriptorAsync(services);
        if (!descriptor.Installed)
            return;

        var plugin = services.GetRequiredService<BillbeeIntegrationPlugin>();
        plugin.PluginDescriptor = descriptor;
        await plugin.UninstallAsync();
        services.GetRequiredService<MigrationManager>().ApplyDownMigrations(pluginAssembly);
        await services.GetRequiredService<IPluginService>().SetInstalledVersionAsync(descriptor.SystemName, null);
    }

    /// <summary>
    /// Runs one schedule task in the given scope; its Type names a class of the plug-in.
    /// </summary>
    public async Task RunTaskAsync(IServiceProvider services, ScheduleTask task)
    {
        var taskType = pluginAssembly.GetType(task.Type) ?? throw new InvalidOperationException($"No task class {task.Type}");
        var instance = (IScheduleTask)ActivatorUtilities.CreateInstance(services, taskType);
        await instance.ExecuteAsync();
    }
}

/// <summary>
/// Runs the enabled schedule tasks on their interval.
/// </summary>
public class ScheduleTaskRunner(IServiceProvider services, HostState state, IConfiguration configuration, ILogger<ScheduleTaskRunner> logger) : BackgroundService
{
    private readonly Dictionary<int, DateTime> _lastRunUtc = [];

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var poll = TimeSpan.FromSeconds(configuration.GetValue("Host:TaskPollSeconds", 30));
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(poll, stoppingToken);
                await using var scope = services.CreateAsyncScope();
                EngineContext.Current.ScopeServiceProvider = scope.ServiceProvider;
                var tasks = await scope.ServiceProvider.GetRequiredService<IRepository<ScheduleTask>>().GetAllAsync(query => query.Where(task => task.Enabled));
                foreach (var task in tasks)
                {
                    //the first run comes one interval after the start
                    var lastRun = _lastRunUtc.TryGetValue(task.Id, out var last) ? last : _lastRunUtc[task.Id] = DateTime.UtcNow;
                    // Last runs are kept only in this dictionary, so a restart starts every
                    // interval over. nopCommerce instead stores a task's last start, end and
                    // success times in its ScheduleTask row.
                    if (DateTime.UtcNow - lastRun < TimeSpan.FromSeconds(task.Seconds))
                        continue;
                    _lastRunUtc[task.Id] = DateTime.UtcNow;
                    await state.RunTaskAsync(scope.ServiceProvider, task);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // An error is only logged here, and the remaining tasks of that poll wait for the
                // next one. nopCommerce's task runner also disables a task that has StopOnError
                // set when it throws.
                logger.LogError(exception, "Schedule task failed");
            }
        }
    }
}
