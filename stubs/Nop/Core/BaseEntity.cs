// Stand-in for nopCommerce (the host program): the base class of all entities. Written from the plug-in's callers.
namespace Nop.Core;

/// <summary>
/// Base class for entities; Id is the identity primary key of the entity's table.
/// </summary>
public abstract partial class BaseEntity
{
    public int Id { get; set; }
}
