// Stand-in for nopCommerce (the host program): the entity StateProvince. Written from the plug-in's callers.
namespace Nop.Core.Domain.Directory;

public partial class StateProvince : BaseEntity
{
    public string Name { get; set; }
    public string Abbreviation { get; set; }
}
