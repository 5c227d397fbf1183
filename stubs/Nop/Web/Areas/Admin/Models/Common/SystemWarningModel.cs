// Stand-in for nopCommerce (the host program): one entry of the admin's system warnings page. Written from the plug-in's callers.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Common;

/// <summary>
/// One system warning
/// </summary>
public partial record SystemWarningModel : BaseNopModel
{
    /// <summary>
    /// Gets or sets the warning's level
    /// </summary>
    public SystemWarningLevel Level { get; set; }

    /// <summary>
    /// Gets or sets the warning's text
    /// </summary>
    public string Text { get; set; }

    /// <summary>
    /// Gets or sets whether the page shows Text as HTML instead of encoding it
    /// </summary>
    public bool DontEncode { get; set; }
}
