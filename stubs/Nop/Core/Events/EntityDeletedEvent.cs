// Stand-in for nopCommerce (the host program): the event published when an entity was deleted. Written from the plug-in's callers.
namespace Nop.Core.Events;

public class EntityDeletedEvent<T> where T : BaseEntity
{
    public EntityDeletedEvent(T entity)
    {
        Entity = entity;
    }

    public T Entity { get; }
}
