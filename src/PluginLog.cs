/*
 * Static names and constants for the plugin. SystemName is built from Folder, so it reads
 * "MelveVo.Misc.BillbeeIntegration"; the other names are fixed text or built from type names.
 */
namespace MelveVo.Plugin.Misc.BillbeeIntegration;

public static class PluginLog
{
    public const int ReleaseVersion = 100;
    public static string SystemName => $"MelveVo.{Folder}";
    public static string SystemName2 => $"MelveVo.{nameof(BillbeeIntegrationPlugin)}";
    public static string SystemName2All => "SimpleOrderExport";
    public static string SystemName3 => $"MelveVo.{nameof(BillbeeIntegrationTask)}";
    public static string Folder => "Misc.BillbeeIntegration";
    public static DateTime NopCommerceReleaseDate => new(2026, 10, 27);
}
