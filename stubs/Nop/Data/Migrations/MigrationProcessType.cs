// Stand-in for nopCommerce (the host program): when a migration runs. Written from the plug-in's callers.
namespace Nop.Data.Migrations;

public enum MigrationProcessType
{
    /// <summary>
    /// On installation and on update alike.
    /// </summary>
    NoMatter
}
