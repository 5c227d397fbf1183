// Stand-in for nopCommerce (the host program): the entity Country. Written from the plug-in's callers.
namespace Nop.Core.Domain.Directory;

public partial class Country : BaseEntity
{
    public string Name { get; set; }
    public string TwoLetterIsoCode { get; set; }
}
