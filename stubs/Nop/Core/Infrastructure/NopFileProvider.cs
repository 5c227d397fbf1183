// Stand-in for nopCommerce (the host program): the file provider of the host. Written from the plug-in's callers.
namespace Nop.Core.Infrastructure;

public class NopFileProvider : INopFileProvider
{
    private readonly string _root;

    /// <param name="root">The host's content root</param>
    public NopFileProvider(string root)
    {
        _root = root;
    }

    public virtual string MapPath(string path)
    {
        path = path.Replace("~/", string.Empty).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);

        return Path.Combine(_root, path);
    }

    public virtual string GetFileName(string path) => Path.GetFileName(path);
}
