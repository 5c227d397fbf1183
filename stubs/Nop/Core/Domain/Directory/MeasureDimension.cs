// Stand-in for nopCommerce (the host program): the entity MeasureDimension. Written from the plug-in's callers.
namespace Nop.Core.Domain.Directory;

public partial class MeasureDimension : BaseEntity
{
    public string SystemKeyword { get; set; }
    public decimal Ratio { get; set; }
}
