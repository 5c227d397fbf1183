// Stand-in for nopCommerce (the host program): stores and the entities limited to some of them. Written from the plug-in's callers.
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

public interface IStoreService
{
    Task<IList<Store>> GetAllStoresAsync();

    Task<Store> GetStoreByIdAsync(int storeId);
}

/// <summary>
/// An entity with StoreMapping rows (EntityName = its class name) shows only in those stores; one without rows in all.
/// </summary>
public interface IStoreMappingService
{
    Task<IQueryable<TEntity>> ApplyStoreMapping<TEntity>(IQueryable<TEntity> query, int storeId) where TEntity : BaseEntity;

    Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity;
}

public class StoreService(IRepository<Store> storeRepository) : IStoreService
{
    public virtual async Task<IList<Store>> GetAllStoresAsync()
        => await storeRepository.GetAllAsync(query => query.OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id));

    public virtual async Task<Store> GetStoreByIdAsync(int storeId)
        => storeId > 0 ? await storeRepository.GetByIdAsync(storeId) : null;
}

public class StoreMappingService(IRepository<StoreMapping> storeMappingRepository) : IStoreMappingService
{
    /// <summary>
    /// nopCommerce also consults the entity's LimitedToStores flag and the IgnoreStoreLimitations
    /// catalog setting. This stub decides from the StoreMapping rows alone.
    /// </summary>
    public virtual Task<IQueryable<TEntity>> ApplyStoreMapping<TEntity>(IQueryable<TEntity> query, int storeId) where TEntity : BaseEntity
    {
        if (storeId == 0)
            return Task.FromResult(query);

        var entityName = typeof(TEntity).Name;
        var mappings = storeMappingRepository.Table.Where(mapping => mapping.EntityName == entityName);

        return Task.FromResult(query.Where(entity => !mappings.Any(mapping => mapping.EntityId == entity.Id)
            || mappings.Any(mapping => mapping.EntityId == entity.Id && mapping.StoreId == storeId)));
    }

    public virtual async Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity
    {
        if (entity is null)
            return false;

        var entityName = entity.GetType().Name;
        var storeIds = (await storeMappingRepository.GetAllAsync(query => query
                .Where(mapping => mapping.EntityName == entityName && mapping.EntityId == entity.Id)))
            .Select(mapping => mapping.StoreId)
            .ToList();

        return storeId == 0 || storeIds.Count == 0 || storeIds.Contains(storeId);
    }
}
