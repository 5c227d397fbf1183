// Stand-in for nopCommerce (the host program): the consumer of an event. Written from the plug-in's callers.
namespace Nop.Services.Events;

/// <summary>
/// Handles events of type T; the host registers every implementation as IConsumer&lt;T&gt;.
/// </summary>
public interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}
