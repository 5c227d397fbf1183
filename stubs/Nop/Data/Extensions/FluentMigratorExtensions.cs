// Stand-in for nopCommerce (the host program): the table creation of migrations. Written from the plug-in's callers.
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data.Extensions;

public static class FluentMigratorExtensions
{
    /// <summary>
    /// Creates the entity's table unless it exists: a column per mapped property (Id the identity primary key,
    /// nullable for strings and Nullable types), then the overrides of the entity's NopEntityBuilder.
    /// </summary>
    public static void CreateTableIfNotExists<TEntity>(this MigrationBase migration) where TEntity : BaseEntity
    {
        var entityType = typeof(TEntity);
        var tableName = NameCompatibilityManager.GetTableName(entityType);
        if (migration.Schema.Table(tableName).Exists())
            return;

        var table = (CreateTableExpressionBuilder)migration.Create.Table(tableName);
        foreach (var property in NopMappingSchema.GetColumnProperties(entityType))
        {
            var columnName = NameCompatibilityManager.GetColumnName(entityType, property.Name);
            if (property.Name == nameof(BaseEntity.Id))
            {
                table.WithColumn(columnName).AsInt32().PrimaryKey().Identity();
                continue;
            }

            var underlyingType = Nullable.GetUnderlyingType(property.PropertyType);
            var column = WithType(table.WithColumn(columnName), underlyingType ?? property.PropertyType);
            if (underlyingType != null || !property.PropertyType.IsValueType)
                column.Nullable();
            else
                column.NotNullable();
        }

        // Searches only the entity's own assembly. nopCommerce finds the builder through its type
        // finder across loaded assemblies and runs it before auto-mapping, so there the builder's
        // columns come first.
        var builderType = entityType.Assembly.GetTypes()
            .FirstOrDefault(type => !type.IsAbstract && typeof(NopEntityBuilder<TEntity>).IsAssignableFrom(type));
        if (builderType == null)
            return;

        var autoColumns = table.Expression.Columns.ToList();
        table.Expression.Columns.Clear();
        ((NopEntityBuilder<TEntity>)Activator.CreateInstance(builderType)).MapEntity(table);

        //a column of the builder replaces the one of the same name, in its place
        var overrides = table.Expression.Columns.ToList();
        table.Expression.Columns.Clear();
        foreach (var column in autoColumns)
        {
            var replacement = overrides.LastOrDefault(item => string.Equals(item.Name, column.Name, StringComparison.OrdinalIgnoreCase));
            if (replacement != null)
                replacement.IsNullable ??= column.IsNullable;
            table.Expression.Columns.Add(replacement ?? column);
        }

        foreach (var column in overrides.Where(item => autoColumns.All(auto => !string.Equals(auto.Name, item.Name, StringComparison.OrdinalIgnoreCase))))
            table.Expression.Columns.Add(column);
    }

    private static ICreateTableColumnOptionOrWithColumnSyntax WithType(ICreateTableColumnAsTypeSyntax column, Type type)
    {
        if (type == typeof(int))
            return column.AsInt32();
        if (type == typeof(long))
            return column.AsInt64();
        if (type == typeof(short))
            return column.AsInt16();
        if (type == typeof(byte))
            return column.AsByte();
        if (type == typeof(bool))
            return column.AsBoolean();
        if (type == typeof(decimal))
            return column.AsDecimal(18, 4);
        if (type == typeof(double))
            return column.AsDouble();
        if (type == typeof(float))
            return column.AsFloat();
        if (type == typeof(DateTime))
            return column.AsDateTime2();
        if (type == typeof(DateTimeOffset))
            return column.AsDateTimeOffset();
        if (type == typeof(TimeSpan))
            return column.AsTime();
        if (type == typeof(Guid))
            return column.AsGuid();
        if (type == typeof(byte[]))
            return column.AsBinary(int.MaxValue);

        // Any other type becomes a max-length string here. nopCommerce skips properties whose type
        // has no mapping.
        return column.AsString(int.MaxValue);
    }
}
