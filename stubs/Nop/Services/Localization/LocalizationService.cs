// Stand-in for nopCommerce (the host program): locale resources per language and localized entity values. Written from the plug-in's callers.
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Services.Localization;

public interface ILocalizationService
{
    /// <summary>
    /// The resource in the current store's language (else the first language); a missing resource gives its key.
    /// </summary>
    Task<string> GetResourceAsync(string resourceKey);

    Task<string> GetResourceAsync(string resourceKey, int languageId, bool returnEmptyIfNotFound = false);

    /// <summary>
    /// The resource "Enums.{enum type}.{value}", else the value's name split into words.
    /// </summary>
    Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct, Enum;

    /// <summary>
    /// The entity's property in the language (a LocalizedProperty row), else its own value.
    /// </summary>
    Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null) where TEntity : BaseEntity;

    /// <summary>
    /// Adds the resources (name, value) to every language, replacing existing values.
    /// </summary>
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);

    /// <summary>
    /// Deletes the resources whose name starts with the prefix (case-insensitive).
    /// </summary>
    Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
}

public class LocalizationService(IRepository<Language> languageRepository,
    IRepository<LocaleStringResource> resourceRepository,
    IRepository<LocalizedProperty> localizedPropertyRepository,
    IStoreContext storeContext) : ILocalizationService
{
    /// <summary>
    /// This stub takes the current store's default language, else the first language by display
    /// order and id. nopCommerce instead resolves the one-argument GetResourceAsync through the
    /// working language from IWorkContext.
    /// </summary>
    protected virtual async Task<int> GetLanguageIdAsync()
    {
        var store = await storeContext.GetCurrentStoreAsync();
        if (store?.DefaultLanguageId > 0)
            return store.DefaultLanguageId;

        return (await languageRepository.GetAllAsync(query => query.OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id)))
            .FirstOrDefault()?.Id ?? 0;
    }

    public virtual async Task<string> GetResourceAsync(string resourceKey)
        => await GetResourceAsync(resourceKey, await GetLanguageIdAsync());

    public virtual async Task<string> GetResourceAsync(string resourceKey, int languageId, bool returnEmptyIfNotFound = false)
    {
        var key = (resourceKey ?? string.Empty).Trim().ToLowerInvariant();
        var resource = (await resourceRepository.GetAllAsync(query => query
                .Where(row => row.LanguageId == languageId && row.ResourceName.ToLower() == key)))
            .FirstOrDefault();

        return resource?.ResourceValue ?? (returnEmptyIfNotFound ? string.Empty : resourceKey);
    }

    public virtual async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct, Enum
    {
        var key = $"Enums.{typeof(TEnum)}.{enumValue}";
        var text = await GetResourceAsync(key, await GetLanguageIdAsync(), true);

        return string.IsNullOrEmpty(text) ? Regex.Replace(enumValue.ToString(), "(?<=[a-z0-9])(?=[A-Z])", " ") : text;
    }

    public virtual async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null) where TEntity : BaseEntity
    {
        ArgumentNullException.ThrowIfNull(entity);
        var value = keySelector.Compile()(entity);
        // When languageId is null, this stub returns the entity's own value at once. nopCommerce
        // falls back to the working language in that case and still looks up the localized value.
        if (languageId is not > 0 || keySelector.Body is not MemberExpression { Member: PropertyInfo property })
            return value;

        var keyGroup = typeof(TEntity).Name;
        var localized = (await localizedPropertyRepository.GetAllAsync(query => query.Where(row => row.EntityId == entity.Id
                && row.LanguageId == languageId && row.LocaleKeyGroup == keyGroup && row.LocaleKey == property.Name)))
            .FirstOrDefault();

        return !string.IsNullOrEmpty(localized?.LocaleValue)
               && SettingValueConverter.TryParse(localized.LocaleValue, typeof(TPropType), out var localizedValue)
            ? (TPropType)localizedValue
            : value;
    }

    public virtual async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
    {
        var languageIds = (await languageRepository.GetAllAsync()).Select(language => language.Id).ToList();

        foreach (var id in languageIds)
        {
            var existing = (await resourceRepository.GetAllAsync(query => query.Where(row => row.LanguageId == id)))
                .GroupBy(row => row.ResourceName.ToLowerInvariant())
                .ToDictionary(group => group.Key, group => group.First());

            var added = new List<LocaleStringResource>();
            foreach (var (name, value) in resources)
            {
                if (!existing.TryGetValue(name.ToLowerInvariant(), out var resource))
                    added.Add(new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
                else if (resource.ResourceValue != value)
                {
                    resource.ResourceValue = value;
                    await resourceRepository.UpdateAsync(resource, false);
                }
            }

            if (added.Any())
                await resourceRepository.InsertAsync(added, false);
        }
    }

    public virtual async Task DeleteLocaleResourcesAsync(string resourceNamePrefix)
    {
        var prefix = (resourceNamePrefix ?? string.Empty).Trim().ToLowerInvariant();
        if (prefix.Length == 0)
            return;

        await resourceRepository.DeleteAsync(row => row.ResourceName.ToLower().StartsWith(prefix));
    }
}
