// Stand-in for nopCommerce (the host program): the table and column names an assembly gives its entities. Written from the plug-in's callers.
namespace Nop.Data.Mapping;

/// <summary>
/// Names of tables and columns that differ from the entity type and property names.
/// </summary>
public interface INameCompatibility
{
    Dictionary<Type, string> TableNames { get; }

    /// <summary>
    /// Column names by entity type and property name.
    /// </summary>
    Dictionary<(Type, string), string> ColumnName { get; }
}
