// Stand-in for nopCommerce (the host program): the marker of settings classes. Written from the plug-in's callers.
namespace Nop.Core.Configuration;

/// <summary>
/// Marks a class whose public properties are stored as settings.
/// </summary>
public interface ISettings
{
}
