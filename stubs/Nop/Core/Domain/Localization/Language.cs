// Stand-in for nopCommerce (the host program): the entity Language. Written from the plug-in's callers.
namespace Nop.Core.Domain.Localization;

public partial class Language : BaseEntity
{
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
}
