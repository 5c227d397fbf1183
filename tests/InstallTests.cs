/*
 * Checks the plugin's install, uninstall and update against the running host's SQLite database and
 * services. Helpers read the schema from sqlite_master, one locale resource, and the widget,
 * schedule-task and secret-key state. Each test drives the lifecycle through the admin uninstall
 * endpoint or by calling Program.StartAsync again, which reinstalls or updates the plugin on the
 * shared app. Uninstall is followed by a restart in finally, so other tests in the shared
 * collection still find the plugin installed.
 */
using LinqToDB;
using LinqToDB.Data;
using MelveVo.Plugin.Misc.BillbeeIntegration;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;

namespace BillbeeIntegration.Tests;

/// <summary>
/// Jobs 1-3: install, uninstall, update, as the host runs them.
/// </summary>
[Collection(nameof(HostCollection))]
public class InstallTests(HostFixture host)
{
    private const string Resource = BillbeeIntegrationDefaults.ResourcePrefix + "Fields.Enabled";

    /// <summary>
    /// Matches tables and indexes whose names contain ZENDATRA_BB, so after uninstall the result
    /// must be empty.
    /// </summary>
    private Task<string[]> SchemaAsync() => host.Use(sp => Task.FromResult(sp.GetRequiredService<NopDataConnection>()
        .Query<string>("SELECT name FROM sqlite_master WHERE name LIKE '%ZENDATRA_BB%'").ToArray()));

    private Task<string> ResourceAsync() => host.Use(sp => sp.GetRequiredService<ILocalizationService>().GetResourceAsync(Resource));

    /// <summary>
    /// The secret key is checked by its stored setting key, so the flag turns false once that
    /// setting row is deleted.
    /// </summary>
    private Task<(WidgetSettings Widgets, ScheduleTask Task, bool Settings)> StateAsync() => host.Use(async sp =>
    {
        var settingService = sp.GetRequiredService<ISettingService>();
        return (await settingService.LoadSettingAsync<WidgetSettings>(),
            await sp.GetRequiredService<IRepository<ScheduleTask>>().Table.FirstOrDefaultAsync(task => task.Type == BillbeeIntegrationDefaults.TaskType),
            await settingService.GetSettingByKeyAsync<string>("billbeeintegrationsettings.secretkey") is not null);
    });

    [Fact]
    public async Task FirstStartInstallsTablesSettingsResourcesWidgetAndTask()
    {
        Assert.Contains("ZENDATRA_BB_OrderSync", await SchemaAsync());
        Assert.Contains("ZENDATRA_BB_Log", await SchemaAsync());
        Assert.Contains("IX_ZENDATRA_BB_OrderSync_OrderId", await SchemaAsync());
        // Install must generate a secret key matching the plugin's pattern.
        Assert.Matches(BillbeeIntegrationDefaults.SecretKeyPattern, (await host.SettingsAsync()).SecretKey);
        Assert.Equal("Enabled", await ResourceAsync());
        var (widgets, task, _) = await StateAsync();
        Assert.Contains(PluginLog.SystemName, widgets.ActiveWidgetSystemNames);
        // The schedule task must be enabled with the plugin's own interval.
        Assert.True(task is { Enabled: true, Seconds: BillbeeIntegrationDefaults.TaskSeconds });
    }

    [Fact]
    public async Task UninstallRemovesEverythingAndTheNextStartInstallsAgain()
    {
        var key = (await host.SettingsAsync()).SecretKey;
        // An attribute under the plugin's prefix on order 1 must also be removed by uninstall.
        await host.InsertAsync(new GenericAttribute { KeyGroup = "Order", EntityId = 1, Key = BillbeeIntegrationDefaults.HideOrderBlockAttribute, Value = "true" });
        try
        {
            (await host.Client.PostAsync("Admin/Plugin/Uninstall", null)).EnsureSuccessStatusCode();

            Assert.Empty(await SchemaAsync());
            Assert.Empty(await host.RowsAsync<LocaleStringResource>(r => r.ResourceName.Contains("BillbeeIntegration") || r.ResourceName == "plugin-disabled"));
            var (widgets, task, settings) = await StateAsync();
            Assert.DoesNotContain(PluginLog.SystemName, widgets.ActiveWidgetSystemNames);
            Assert.Null(task);
            Assert.False(settings);
            Assert.Empty(await host.RowsAsync<GenericAttribute>(a => a.Key.StartsWith(BillbeeIntegrationDefaults.AttributePrefix)));
        }
        finally
        {
            // Restarting runs the install again, even after a failed assertion, so the rest of the
            // shared collection still has the plugin.
            await Host.Program.StartAsync(host.App);
        }

        Assert.Contains("ZENDATRA_BB_Log", await SchemaAsync());
        // Reinstalling generates a new secret key rather than keeping the old one.
        Assert.NotEqual(key, (await host.SettingsAsync()).SecretKey);
    }

    [Fact]
    public async Task UpdateRefreshesResourcesAndRaisesAnOlderSettingsVersion()
    {
        // Makes the install look older: a stale resource text, settings version 99 and installed
        // version 0.99.
        await host.Use(async sp =>
        {
            await sp.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { [Resource] = "stale" });
            var settingService = sp.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<BillbeeIntegrationSettings>();
            settings.Version = 99;
            await settingService.SaveSettingAsync(settings, s => s.Version);
            await sp.GetRequiredService<IPluginService>().SetInstalledVersionAsync(PluginLog.SystemName, "0.99");
            return 0;
        });

        // The restart sees the older installed version and runs the update.
        await Host.Program.StartAsync(host.App);

        // The update must refresh the resource, raise the settings version from 99 to 100 and
        // record 1.00 as installed.
        Assert.Equal("Enabled", await ResourceAsync());
        Assert.Equal(100, (await host.SettingsAsync()).Version);
        Assert.Equal("1.00", (await host.Use(sp => sp.GetRequiredService<IPluginService>()
            .GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName))).InstalledVersion);
    }
}
