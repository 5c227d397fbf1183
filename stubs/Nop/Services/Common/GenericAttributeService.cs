// Stand-in for nopCommerce (the host program): values attached to any entity by key. Written from the plug-in's callers.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Services.Common;

public interface IGenericAttributeService
{
    /// <summary>
    /// The attribute of the entity (key group = the entity's class name) in the store, else the default value.
    /// </summary>
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);

    /// <summary>
    /// Stores the attribute; an empty value deletes it.
    /// </summary>
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
}

public class GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository) : IGenericAttributeService
{
    protected virtual async Task<GenericAttribute> GetRowAsync(BaseEntity entity, string key, int storeId)
    {
        var keyGroup = entity.GetType().Name;
        return (await genericAttributeRepository.GetAllAsync(query => query.Where(row => row.EntityId == entity.Id
                && row.KeyGroup == keyGroup && row.Key == key && row.StoreId == storeId)))
            .FirstOrDefault();
    }

    public virtual async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        ArgumentNullException.ThrowIfNull(entity);
        var row = await GetRowAsync(entity, key, storeId);

        return row is not null && SettingValueConverter.TryParse(row.Value, typeof(TPropType), out var value) ? (TPropType)value : defaultValue;
    }

    public virtual async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        ArgumentNullException.ThrowIfNull(entity);
        var text = SettingValueConverter.ToText(value);
        var row = await GetRowAsync(entity, key, storeId);
        if (row is null)
        {
            if (!string.IsNullOrEmpty(text))
                await genericAttributeRepository.InsertAsync(new GenericAttribute
                {
                    EntityId = entity.Id,
                    KeyGroup = entity.GetType().Name,
                    Key = key,
                    Value = text,
                    StoreId = storeId,
                    CreatedOrUpdatedDateUTC = DateTime.UtcNow
                });
        }
        else if (string.IsNullOrEmpty(text))
            await genericAttributeRepository.DeleteAsync(row);
        else
        {
            row.Value = text;
            row.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
            await genericAttributeRepository.UpdateAsync(row);
        }
    }
}
