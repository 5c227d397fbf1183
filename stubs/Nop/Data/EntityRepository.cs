// Stand-in for nopCommerce (the host program): the repository of an entity. Written from the plug-in's callers.
using System.Linq.Expressions;
using LinqToDB;
using Nop.Core;
using Nop.Core.Events;
using Nop.Services.Events;

namespace Nop.Data;

/// <summary>
/// Repository over the scope's linq2db connection; publishes the entity events to the consumers.
/// </summary>
public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    private readonly NopDataConnection _dataConnection;
    private readonly IEventPublisher _eventPublisher;

    public EntityRepository(NopDataConnection dataConnection, IEventPublisher eventPublisher)
    {
        _dataConnection = dataConnection;
        _eventPublisher = eventPublisher;
    }

    public IQueryable<TEntity> Table => _dataConnection.GetTable<TEntity>();

    /// <summary>
    /// Reads straight from the table. nopCommerce's version also takes a cache-key function and an
    /// includeDeleted flag.
    /// </summary>
    public virtual async Task<TEntity> GetByIdAsync(int? id)
    {
        if (id is not > 0)
            return null;

        return await Table.FirstOrDefaultAsync(entity => entity.Id == id.Value);
    }

    public virtual async Task<IList<TEntity>> GetByIdsAsync(IList<int> ids)
    {
        if (ids == null || ids.Count == 0)
            return [];

        var byId = (await Table.Where(entity => ids.Contains(entity.Id)).ToListAsync()).ToDictionary(entity => entity.Id);

        //in the order of the ids asked for
        return ids.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
    }

    public virtual async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null)
        => await (func == null ? Table : func(Table)).ToListAsync();

    public virtual async Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);

        entity.Id = await _dataConnection.InsertWithInt32IdentityAsync(entity);
        if (publishEvent)
            await _eventPublisher.PublishAsync(new EntityInsertedEvent<TEntity>(entity));
    }

    /// <summary>
    /// Inserts and publishes one entity at a time. nopCommerce bulk-inserts the whole list in one
    /// transaction.
    /// </summary>
    public virtual async Task InsertAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entities);

        foreach (var entity in entities)
            await InsertAsync(entity, publishEvent);
    }

    public virtual async Task UpdateAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);

        await _dataConnection.UpdateAsync(entity);
        if (publishEvent)
            await _eventPublisher.PublishAsync(new EntityUpdatedEvent<TEntity>(entity));
    }

    /// <summary>
    /// Always deletes the row. nopCommerce instead sets Deleted and updates entities that implement
    /// ISoftDeletedEntity.
    /// </summary>
    public virtual async Task DeleteAsync(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        await _dataConnection.DeleteAsync(entity);
        await _eventPublisher.PublishAsync(new EntityDeletedEvent<TEntity>(entity));
    }

    public virtual async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        => await _dataConnection.GetTable<TEntity>().Where(predicate).DeleteAsync();

    public virtual async Task TruncateAsync()
        => await _dataConnection.GetTable<TEntity>().TruncateAsync(false);
}
