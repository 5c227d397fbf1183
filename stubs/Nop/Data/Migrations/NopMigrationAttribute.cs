// Stand-in for nopCommerce (the host program): the attribute of a migration. Written from the plug-in's callers.
using System.Globalization;
using FluentMigrator;

namespace Nop.Data.Migrations;

/// <summary>
/// A FluentMigrator migration whose version is the ticks of its date and time.
/// </summary>
public class NopMigrationAttribute : MigrationAttribute
{
    /// <param name="dateTime">Date and time as yyyy/MM/dd HH:mm:ss:fffffff</param>
    /// <param name="targetMigrationProcess">When it runs; the stand-in runs every migration on installation and update alike</param>
    public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess)
        : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
    {
    }
}
