// Stand-in for nopCommerce (the host program): values attached to any entity by key. Written from the plug-in's callers.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Services.Common;

public interface IGenericAttributeService
{
    /// <summary>
    /// The attribute of the entity (key group = the entity's class name), else the default of the type.
    /// </summary>
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key);

    /// <summary>
    /// Stores the attribute; an empty value deletes it.
    /// </summary>
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value);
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

    public virtual async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key)
    {
        ArgumentNullException.ThrowIfNull(entity);
        var row = await GetRowAsync(entity, key, 0);

        return row is not null && SettingValueConverter.TryParse(row.Value, typeof(TPropType), out var value) ? (TPropType)value : default;
    }

    public virtual async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value)
    {
        ArgumentNullException.ThrowIfNull(entity);
        var text = SettingValueConverter.ToText(value);
        var row = await GetRowAsync(entity, key, 0);
        if (row is null)
        {
            if (!string.IsNullOrEmpty(text))
                await genericAttributeRepository.InsertAsync(new GenericAttribute
                {
                    EntityId = entity.Id,
                    KeyGroup = entity.GetType().Name,
                    Key = key,
                    Value = text,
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
