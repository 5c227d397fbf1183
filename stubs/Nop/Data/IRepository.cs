// Stand-in for nopCommerce (the host program): the repository of an entity. Written from the plug-in's callers.
using System.Linq.Expressions;
using Nop.Core;

namespace Nop.Data;

/// <summary>
/// Reads and writes one entity type; insert, update and delete of single entities publish the entity events.
/// </summary>
public interface IRepository<TEntity> where TEntity : BaseEntity
{
    /// <summary>
    /// The entity's table, queried through linq2db.
    /// </summary>
    IQueryable<TEntity> Table { get; }

    Task<TEntity> GetByIdAsync(int? id);

    Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);

    Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null);

    Task InsertAsync(TEntity entity, bool publishEvent = true);

    Task InsertAsync(IList<TEntity> entities, bool publishEvent = true);

    Task UpdateAsync(TEntity entity, bool publishEvent = true);

    Task DeleteAsync(TEntity entity);

    /// <summary>
    /// Deletes the matching rows in one statement, without events.
    /// </summary>
    /// <returns>Number of deleted rows</returns>
    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);

    Task TruncateAsync();
}
