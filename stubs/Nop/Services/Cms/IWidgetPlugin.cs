// Stand-in for nopCommerce (the host program): a plug-in that renders widgets in zones of the host's pages. Written from the plug-in's callers.
using Nop.Services.Plugins;

namespace Nop.Services.Cms;

public interface IWidgetPlugin : IPlugin
{
    Task<IList<string>> GetWidgetZonesAsync();

    /// <summary>
    /// The view component the host renders in the zone.
    /// </summary>
    Type GetWidgetViewComponent(string widgetZone);

    bool HideInWidgetList { get; }
}
