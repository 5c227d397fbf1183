// Stand-in for nopCommerce (the host program): the runner of migrations. Written from the plug-in's callers.
using System.Reflection;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Data.Migrations;

/// <summary>
/// Runs the FluentMigrator migrations of an assembly on the SQLite file; applied versions are kept in the VersionInfo table.
/// </summary>
public class MigrationManager
{
    private readonly string _sqliteConnectionString;

    public MigrationManager(string sqliteConnectionString)
    {
        _sqliteConnectionString = sqliteConnectionString;
    }

    /// <summary>
    /// Runs Up of every migration of the assembly not applied yet, oldest first.
    /// </summary>
    public virtual void ApplyUpMigrations(Assembly assembly)
    {
        using var services = CreateServices(assembly);
        using var scope = services.CreateScope();
        scope.ServiceProvider.GetRequiredService<IMigrationRunner>().MigrateUp();
    }

    /// <summary>
    /// Runs Down of every applied migration of the assembly, newest first, and forgets their versions.
    /// </summary>
    public virtual void ApplyDownMigrations(Assembly assembly)
    {
        using var services = CreateServices(assembly);
        using var scope = services.CreateScope();
        var runner = (MigrationRunner)scope.ServiceProvider.GetRequiredService<IMigrationRunner>();
        foreach (var migration in runner.MigrationLoader.LoadMigrations().Values.Reverse())
        {
            if (runner.VersionLoader.VersionInfo.HasAppliedMigration(migration.Version))
                runner.ApplyMigrationDown(migration, true);
        }
    }

    private ServiceProvider CreateServices(Assembly assembly)
        => new ServiceCollection()
            .AddLogging()
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner
                .AddSQLite()
                .WithGlobalConnectionString(_sqliteConnectionString)
                .ScanIn(assembly).For.Migrations())
            .BuildServiceProvider();
}
