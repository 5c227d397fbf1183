// Stand-in for nopCommerce (the host program): the file provider of the host. Written from the plug-in's callers.
namespace Nop.Core.Infrastructure;

public interface INopFileProvider
{
    /// <summary>
    /// Maps a virtual path such as ~/App_Data/file.log to a physical path under the host's content root.
    /// </summary>
    string MapPath(string path);

    string GetFileName(string path);
}
