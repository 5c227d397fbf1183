// Stand-in for nopCommerce (the host program): plug-ins, their descriptors and installed state. Written from the plug-in's callers.
using Newtonsoft.Json;
using Nop.Core.Infrastructure;

namespace Nop.Services.Plugins;

public interface IPlugin
{
    /// <summary>
    /// Set by the host before it calls the plug-in.
    /// </summary>
    PluginDescriptor PluginDescriptor { get; set; }

    string GetConfigurationPageUrl();

    Task InstallAsync();

    Task UninstallAsync();

    Task UpdateAsync(string currentVersion, string targetVersion);
}

public abstract class BasePlugin : IPlugin
{
    public virtual PluginDescriptor PluginDescriptor { get; set; }

    public virtual string GetConfigurationPageUrl() => null;

    public virtual Task InstallAsync() => Task.CompletedTask;

    public virtual Task UninstallAsync() => Task.CompletedTask;

    public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
}

/// <summary>
/// A plug-in's plugin.json, with the installed state kept by the host.
/// </summary>
public class PluginDescriptor
{
    public string SystemName { get; set; }

    public string FriendlyName { get; set; }

    public string Version { get; set; }

    /// <summary>
    /// The version installed last; null while the plug-in is not installed.
    /// </summary>
    [JsonIgnore]
    public string InstalledVersion { get; set; }

    [JsonIgnore]
    public bool Installed => InstalledVersion is not null;
}

public interface IPluginService
{
    /// <summary>
    /// The descriptor read from ~/Plugins/*/plugin.json with the system name; null when there is none.
    /// </summary>
    Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin;

    /// <summary>
    /// Records that the plug-in is installed in the version, or not installed (version null).
    /// </summary>
    Task SetInstalledVersionAsync(string systemName, string version);
}

/// <summary>
/// Installed plug-ins and their versions are kept in ~/App_Data/installedPlugins.json.
/// </summary>
public class PluginService(INopFileProvider fileProvider) : IPluginService
{
    private static readonly SemaphoreSlim FileLock = new(1, 1);

    protected virtual string InstalledFilePath => fileProvider.MapPath("~/App_Data/installedPlugins.json");

    protected virtual async Task<Dictionary<string, string>> ReadInstalledAsync()
        => File.Exists(InstalledFilePath)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(await File.ReadAllTextAsync(InstalledFilePath)) ?? []
            : [];

    public virtual async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin
    {
        var pluginsPath = fileProvider.MapPath("~/Plugins");
        if (string.IsNullOrEmpty(systemName) || !System.IO.Directory.Exists(pluginsPath))
            return null;

        foreach (var file in System.IO.Directory.EnumerateFiles(pluginsPath, "plugin.json", SearchOption.AllDirectories))
        {
            var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(await File.ReadAllTextAsync(file));
            if (!string.Equals(descriptor?.SystemName, systemName, StringComparison.InvariantCultureIgnoreCase))
                continue;

            await FileLock.WaitAsync();
            try
            {
                descriptor.InstalledVersion = (await ReadInstalledAsync()).GetValueOrDefault(descriptor.SystemName);
            }
            finally
            {
                FileLock.Release();
            }

            return descriptor;
        }

        return null;
    }

    public virtual async Task SetInstalledVersionAsync(string systemName, string version)
    {
        await FileLock.WaitAsync();
        try
        {
            var installed = await ReadInstalledAsync();
            if (version is null)
                installed.Remove(systemName);
            else
                installed[systemName] = version;

            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(InstalledFilePath)!);
            await File.WriteAllTextAsync(InstalledFilePath, JsonConvert.SerializeObject(installed, Formatting.Indented));
        }
        finally
        {
            FileLock.Release();
        }
    }
}
