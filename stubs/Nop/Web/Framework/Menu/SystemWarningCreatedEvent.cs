// Stand-in for nopCommerce (the host program): the event of the admin's system warnings page. Written from the plug-in's callers (its consumer finds it through Nop.Web.Framework.Menu).
using Nop.Web.Areas.Admin.Models.Common;

namespace Nop.Web.Framework.Menu;

/// <summary>
/// Published by the system warnings page after it has made its own warnings; consumers add theirs to the list
/// </summary>
public partial class SystemWarningCreatedEvent
{
    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="systemWarnings">The page's warnings so far</param>
    public SystemWarningCreatedEvent(IList<SystemWarningModel> systemWarnings = null)
    {
        SystemWarnings = systemWarnings ?? new List<SystemWarningModel>();
    }

    /// <summary>
    /// Gets the warnings the page shows
    /// </summary>
    public IList<SystemWarningModel> SystemWarnings { get; }
}
