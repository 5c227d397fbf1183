// Stand-in for nopCommerce (the host program): the event publisher. Written from the plug-in's callers.
namespace Nop.Services.Events;

public interface IEventPublisher
{
    /// <summary>
    /// Hands the event to every registered IConsumer&lt;TEvent&gt;.
    /// </summary>
    Task PublishAsync<TEvent>(TEvent @event);
}
