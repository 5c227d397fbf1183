// Stand-in for nopCommerce (the host program): the entity MeasureWeight. Written from the plug-in's callers.
namespace Nop.Core.Domain.Directory;

public partial class MeasureWeight : BaseEntity
{
    public string SystemKeyword { get; set; }
    public decimal Ratio { get; set; }
}
