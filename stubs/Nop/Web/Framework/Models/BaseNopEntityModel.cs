// Stand-in for nopCommerce (the host program): the base record of models that show one entity. Written from the plug-in's callers.
namespace Nop.Web.Framework.Models;

/// <summary>
/// Base record of a model that shows one entity
/// </summary>
public partial record BaseNopEntityModel : BaseNopModel
{
    /// <summary>
    /// Gets or sets the entity's identifier
    /// </summary>
    public virtual int Id { get; set; }
}
