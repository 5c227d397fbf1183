// Stand-in for nopCommerce (the host program): the event published when an entity was inserted. Written from the plug-in's callers.
namespace Nop.Core.Events;

public class EntityInsertedEvent<T> where T : BaseEntity
{
    public EntityInsertedEvent(T entity)
    {
        Entity = entity;
    }

    public T Entity { get; }
}
