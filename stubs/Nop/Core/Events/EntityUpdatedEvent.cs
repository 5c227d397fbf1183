// Stand-in for nopCommerce (the host program): the event published when an entity was updated. Written from the plug-in's callers.
namespace Nop.Core.Events;

public class EntityUpdatedEvent<T> where T : BaseEntity
{
    public EntityUpdatedEvent(T entity)
    {
        Entity = entity;
    }

    public T Entity { get; }
}
