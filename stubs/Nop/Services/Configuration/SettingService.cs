// Stand-in for nopCommerce (the host program): settings stored per store as Setting rows. Written from the plug-in's callers.
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

public static class NopSettingsDefaults
{
    /// <summary>
    /// Cache key of all settings, read by SettingService and dropped whenever settings change.
    /// </summary>
    public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary");
}

public interface ISettingService
{
    /// <summary>
    /// Loads a settings object: each property from its store's row, else the all-stores row (store 0), else the class default.
    /// </summary>
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

    Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);

    /// <summary>
    /// Saves every property of the settings object for all stores (store 0).
    /// </summary>
    Task SaveSettingAsync<T>(T settings) where T : ISettings, new();

    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        int storeId = 0, bool clearCache = true) where T : ISettings, new();

    /// <summary>
    /// Saves the property for the store when it is overridden there (or for store 0), otherwise removes the store's own value.
    /// </summary>
    Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

    /// <summary>
    /// Whether the store has its own row for the property.
    /// </summary>
    Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new();

    /// <summary>
    /// Deletes the rows of all properties of the settings class in all stores.
    /// </summary>
    Task DeleteSettingAsync<T>() where T : ISettings, new();

    /// <summary>
    /// Reads one setting by its name for the store.
    /// </summary>
    Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0);

    /// <summary>
    /// Writes one setting by its name (stored lower-case).
    /// </summary>
    Task SetSettingAsync<T>(string key, T value, int storeId = 0);

    Task ClearCacheAsync();
}

public class SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager) : ISettingService
{
    protected sealed record SettingEntry(string Value, int StoreId);

    private static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}".ToLowerInvariant();

    private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
    {
        var body = keySelector.Body is UnaryExpression unary ? unary.Operand : keySelector.Body;
        if (body is not MemberExpression { Member: PropertyInfo property })
            throw new ArgumentException($"Expression '{keySelector}' does not select a property", nameof(keySelector));

        return GetKey(typeof(T), property.Name);
    }

    private static IEnumerable<PropertyInfo> GetSettingProperties(Type type)
        => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.GetSetMethod() is not null && property.GetIndexParameters().Length == 0);

    /// <summary>
    /// All settings by lower-case name, cached until a change clears the cache.
    /// </summary>
    protected virtual async Task<Dictionary<string, List<SettingEntry>>> GetAllSettingsAsync()
    {
        var all = await staticCacheManager.GetAsync<Dictionary<string, List<SettingEntry>>>(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        if (all is not null)
            return all;

        all = (await settingRepository.GetAllAsync())
            .GroupBy(setting => setting.Name.ToLowerInvariant())
            .ToDictionary(group => group.Key, group => group.Select(setting => new SettingEntry(setting.Value, setting.StoreId)).ToList());
        await staticCacheManager.SetAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey, all);

        return all;
    }

    protected virtual async Task SetSettingRowAsync(string key, string value, int storeId, bool clearCache)
    {
        var setting = (await settingRepository.GetAllAsync(query => query.Where(row => row.Name == key && row.StoreId == storeId)))
            .FirstOrDefault();
        if (setting is null)
            await settingRepository.InsertAsync(new Setting { Name = key, Value = value, StoreId = storeId });
        else if (setting.Value != value)
        {
            setting.Value = value;
            await settingRepository.UpdateAsync(setting);
        }

        if (clearCache)
            await ClearCacheAsync();
    }

    public virtual async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        => (T)await LoadSettingAsync(typeof(T), storeId);

    public virtual async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
    {
        var settings = (ISettings)Activator.CreateInstance(type);
        var all = await GetAllSettingsAsync();
        foreach (var property in GetSettingProperties(type))
        {
            if (!all.TryGetValue(GetKey(type, property.Name), out var entries))
                continue;

            var entry = entries.FirstOrDefault(item => item.StoreId == storeId)
                ?? entries.FirstOrDefault(item => item.StoreId == 0);
            if (entry is not null && SettingValueConverter.TryParse(entry.Value, property.PropertyType, out var value))
                property.SetValue(settings, value);
        }

        return settings;
    }

    /// <summary>
    /// Always writes store 0. nopCommerce's SaveSettingAsync&lt;T&gt; also takes a storeId,
    /// defaulting to 0, and saves the object for that store.
    /// </summary>
    public virtual async Task SaveSettingAsync<T>(T settings) where T : ISettings, new()
    {
        foreach (var property in GetSettingProperties(typeof(T)))
            await SetSettingRowAsync(GetKey(typeof(T), property.Name), SettingValueConverter.ToText(property.GetValue(settings)), 0, false);

        await ClearCacheAsync();
    }

    public virtual async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        int storeId = 0, bool clearCache = true) where T : ISettings, new()
        => await SetSettingRowAsync(GetKey(keySelector), SettingValueConverter.ToText(keySelector.Compile()(settings)), storeId, clearCache);

    public virtual async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
        {
            await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            return;
        }

        var key = GetKey(keySelector);
        await settingRepository.DeleteAsync(setting => setting.Name == key && setting.StoreId == storeId);
        if (clearCache)
            await ClearCacheAsync();
    }

    public virtual async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new()
        => (await GetAllSettingsAsync()).TryGetValue(GetKey(keySelector), out var entries) && entries.Any(entry => entry.StoreId == storeId);

    public virtual async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var keys = GetSettingProperties(typeof(T)).Select(property => GetKey(typeof(T), property.Name)).ToList();
        await settingRepository.DeleteAsync(setting => keys.Contains(setting.Name));
        await ClearCacheAsync();
    }

    /// <summary>
    /// Never falls back to the store 0 row. nopCommerce's version takes a loadSharedValueIfNotFound
    /// flag, off by default, that does.
    /// </summary>
    public virtual async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0)
    {
        if (string.IsNullOrEmpty(key) || !(await GetAllSettingsAsync()).TryGetValue(key.Trim().ToLowerInvariant(), out var entries))
            return defaultValue;

        var entry = entries.FirstOrDefault(item => item.StoreId == storeId);

        return entry is not null && SettingValueConverter.TryParse(entry.Value, typeof(T), out var value) ? (T)value : defaultValue;
    }

    /// <summary>
    /// Always clears the cache. nopCommerce's SetSettingAsync also takes a clearCache flag,
    /// defaulting to true.
    /// </summary>
    public virtual async Task SetSettingAsync<T>(string key, T value, int storeId = 0)
        => await SetSettingRowAsync(key.Trim().ToLowerInvariant(), SettingValueConverter.ToText(value), storeId, true);

    public virtual async Task ClearCacheAsync() => await staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
}
