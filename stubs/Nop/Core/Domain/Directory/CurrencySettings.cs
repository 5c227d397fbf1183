// Stand-in for nopCommerce (the host program): the settings class CurrencySettings. Written from the plug-in's callers.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory;

public partial class CurrencySettings : ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }
}
