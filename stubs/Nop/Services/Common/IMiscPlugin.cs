// Stand-in for nopCommerce (the host program): the kind of plug-in that is neither payment, shipping nor widget. Written from the plug-in's callers.
using Nop.Services.Plugins;

namespace Nop.Services.Common;

public interface IMiscPlugin : IPlugin
{
}
