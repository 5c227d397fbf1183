// Stand-in for nopCommerce (the host program): the lookup of table and column names. Written from the plug-in's callers.
using System.Reflection;

namespace Nop.Data.Mapping;

/// <summary>
/// Table and column names from every INameCompatibility of the loaded assemblies that reference Nop
/// (assemblies loaded later are scanned on the next lookup) and from the ones the host registers.
/// </summary>
public static class NameCompatibilityManager
{
    private static readonly object _lock = new();
    private static readonly HashSet<Assembly> _scanned = [];
    private static readonly Dictionary<Type, string> _tableNames = [];
    private static readonly Dictionary<(Type, string), string> _columnNames = [];

    public static string GetTableName(Type type)
    {
        lock (_lock)
        {
            ScanLoadedAssemblies();
            return _tableNames.TryGetValue(type, out var name) ? name : type.Name;
        }
    }

    public static string GetColumnName(Type type, string propertyName)
    {
        lock (_lock)
        {
            ScanLoadedAssemblies();
            return _columnNames.TryGetValue((type, propertyName), out var name) ? name : propertyName;
        }
    }

    public static void Register(INameCompatibility nameCompatibility)
    {
        lock (_lock)
        {
            foreach (var (type, name) in nameCompatibility.TableNames)
                _tableNames[type] = name;
            foreach (var (key, name) in nameCompatibility.ColumnName)
                _columnNames[key] = name;
        }
    }

    private static void ScanLoadedAssemblies()
    {
        var nopName = typeof(INameCompatibility).Assembly.GetName().Name;
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (!_scanned.Add(assembly) || assembly.IsDynamic)
                continue;
            if (assembly != typeof(INameCompatibility).Assembly && assembly.GetReferencedAssemblies().All(name => name.Name != nopName))
                continue;

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                types = exception.Types.Where(type => type != null).ToArray();
            }

            foreach (var type in types.Where(type => typeof(INameCompatibility).IsAssignableFrom(type)
                && type is { IsClass: true, IsAbstract: false } && type.GetConstructor(Type.EmptyTypes) != null))
                Register((INameCompatibility)Activator.CreateInstance(type));
        }
    }
}
