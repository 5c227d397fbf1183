// Stand-in for nopCommerce (the host program): the settings class WidgetSettings. Written from the plug-in's callers.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Cms;

public partial class WidgetSettings : ISettings
{
    public List<string> ActiveWidgetSystemNames { get; set; } = [];
}
