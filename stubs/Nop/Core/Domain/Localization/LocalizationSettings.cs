// Stand-in for nopCommerce (the host program): the settings class LocalizationSettings. Written from the plug-in's callers.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Localization;

public partial class LocalizationSettings : ISettings
{
    public int DefaultAdminLanguageId { get; set; }
}
