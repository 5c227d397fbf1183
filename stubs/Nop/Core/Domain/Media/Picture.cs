// Stand-in for nopCommerce (the host program): the entity Picture. Written from the plug-in's callers.
namespace Nop.Core.Domain.Media;

public partial class Picture : BaseEntity
{
    public string MimeType { get; set; }
    public string SeoFilename { get; set; }
}
