// Stand-in for nopCommerce (the host program): the event publisher. Written from the plug-in's callers.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Nop.Services.Events;

/// <summary>
/// Publishes to the consumers resolved from the scope it lives in; a failing consumer is logged and the others still run.
/// </summary>
public class EventPublisher : IEventPublisher
{
    private readonly IServiceProvider _serviceProvider;

    public EventPublisher(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public virtual async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
        {
            try
            {
                await consumer.HandleEventAsync(@event);
            }
            catch (Exception exception)
            {
                _serviceProvider.GetService<ILogger<EventPublisher>>()?.LogError(exception,
                    "Consumer {Consumer} failed on {Event}", consumer.GetType().FullName, typeof(TEvent).Name);
            }
        }
    }
}
