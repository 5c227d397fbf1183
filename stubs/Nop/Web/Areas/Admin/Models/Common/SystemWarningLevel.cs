// Stand-in for nopCommerce (the host program): the level of a system warning. Written from the plug-in's callers.
namespace Nop.Web.Areas.Admin.Models.Common;

/// <summary>
/// Level of a system warning
/// </summary>
public enum SystemWarningLevel
{
    /// <summary>
    /// A note about the licence of the shop or a plug-in
    /// </summary>
    CopyrightRemovalKey
}
