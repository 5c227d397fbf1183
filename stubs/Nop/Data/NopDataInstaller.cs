// Stand-in for nopCommerce (the host program): the creation of the shop's tables. Written from the plug-in's callers.
using System.Reflection;
using LinqToDB;
using LinqToDB.Data;
using Nop.Core;

namespace Nop.Data;

public static class NopDataInstaller
{
    /// <summary>
    /// Creates the table of every stand-in entity (the BaseEntity types of Nop.Core.Domain) that does not exist yet.
    /// </summary>
    public static void CreateTables(string sqliteConnectionString)
    {
        using var dataConnection = new NopDataConnection(sqliteConnectionString);

        //lets readers go on while one connection writes
        dataConnection.Execute("PRAGMA journal_mode=WAL");

        var createTable = typeof(NopDataInstaller).GetMethod(nameof(CreateTable), BindingFlags.NonPublic | BindingFlags.Static);
        foreach (var entityType in typeof(BaseEntity).Assembly.GetTypes()
            .Where(type => type is { IsClass: true, IsAbstract: false } && type.IsSubclassOf(typeof(BaseEntity))
                && type.Namespace?.StartsWith("Nop.Core.Domain") == true))
            createTable.MakeGenericMethod(entityType).Invoke(null, [dataConnection]);
    }

    private static void CreateTable<TEntity>(DataConnection dataConnection) where TEntity : BaseEntity
        => dataConnection.CreateTable<TEntity>(tableOptions: TableOptions.CreateIfNotExists);
}
