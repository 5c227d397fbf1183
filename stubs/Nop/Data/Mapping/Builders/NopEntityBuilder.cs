// Stand-in for nopCommerce (the host program): the column overrides of an entity's table. Written from the plug-in's callers.
using FluentMigrator.Builders.Create.Table;
using Nop.Core;

namespace Nop.Data.Mapping.Builders;

/// <summary>
/// Applied by CreateTableIfNotExists after the columns taken from the entity's properties;
/// a column named here replaces the one of the same name.
/// </summary>
public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
{
    public abstract void MapEntity(CreateTableExpressionBuilder table);
}
