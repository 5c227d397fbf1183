// Stand-in for nopCommerce (the host program): the entity Store. Written from the plug-in's callers.
namespace Nop.Core.Domain.Stores;

public partial class Store : BaseEntity
{
    public string Name { get; set; }
    public string Url { get; set; }
    public int DefaultLanguageId { get; set; }
    public bool SslEnabled { get; set; }
    public int DisplayOrder { get; set; }
}
