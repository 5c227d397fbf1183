// Stand-in for nopCommerce (the host program): the mapping of entities to tables. Written from the plug-in's callers.
using System.Reflection;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Nop.Core;

namespace Nop.Data.Mapping;

/// <summary>
/// Maps every BaseEntity: table from NameCompatibilityManager, Id the identity primary key,
/// each settable property of a simple type a column (enum wrappers and other properties are not).
/// </summary>
public static class NopMappingSchema
{
    private static readonly Type[] _simpleTypes =
    [
        typeof(string), typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(long), typeof(decimal),
        typeof(double), typeof(float), typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid), typeof(byte[])
    ];

    public static MappingSchema Instance { get; } = CreateMappingSchema();

    /// <summary>
    /// The properties of an entity type that are columns of its table, Id first.
    /// </summary>
    public static IList<PropertyInfo> GetColumnProperties(Type entityType)
        => entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(IsColumn)
            .OrderBy(property => property.Name == nameof(BaseEntity.Id) ? 0 : 1)
            .ToList();

    private static bool IsColumn(PropertyInfo property)
        => property.CanRead && property.SetMethod?.IsPublic == true && property.GetIndexParameters().Length == 0
            && _simpleTypes.Contains(Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);

    private static MappingSchema CreateMappingSchema()
    {
        var mappingSchema = new MappingSchema("Nop");
        mappingSchema.AddMetadataReader(new EntityMetadataReader());

        return mappingSchema;
    }

    private sealed class EntityMetadataReader : IMetadataReader
    {
        public MappingAttribute[] GetAttributes(Type type)
            => typeof(BaseEntity).IsAssignableFrom(type)
                ? [new TableAttribute(NameCompatibilityManager.GetTableName(type)) { IsColumnAttributeRequired = true }]
                : [];

        public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
        {
            if (!typeof(BaseEntity).IsAssignableFrom(type) || memberInfo is not PropertyInfo property)
                return [];
            if (!IsColumn(property))
                return [new NotColumnAttribute()];

            var column = new ColumnAttribute(NameCompatibilityManager.GetColumnName(type, property.Name))
            {
                CanBeNull = !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null
            };
            if (property.Name != nameof(BaseEntity.Id))
                return [column];

            return [column, new PrimaryKeyAttribute(), new IdentityAttribute()];
        }

        public MemberInfo[] GetDynamicColumns(Type type) => [];

        public string GetObjectID() => "." + nameof(NopMappingSchema) + ".";
    }
}
