// Stand-in for nopCommerce (the host program): the entity LocaleStringResource. Written from the plug-in's callers.
namespace Nop.Core.Domain.Localization;

public partial class LocaleStringResource : BaseEntity
{
    public int LanguageId { get; set; }
    public string ResourceName { get; set; }
    public string ResourceValue { get; set; }
}
