// Stand-in for nopCommerce (the host program): the connection to the shop's database. Written from the plug-in's callers.
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using Nop.Data.Mapping;

namespace Nop.Data;

/// <summary>
/// A linq2db connection to the SQLite file, with the entity mapping of NopMappingSchema.
/// </summary>
public class NopDataConnection : DataConnection
{
    public NopDataConnection(string sqliteConnectionString)
        : base(new DataOptions()
            .UseSQLite(sqliteConnectionString, SQLiteProvider.Microsoft)
            .UseMappingSchema(NopMappingSchema.Instance))
    {
    }
}
