// Stand-in for nopCommerce (not its source): event consumers and publisher (Nop.Services.Events).
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Logging;

namespace Nop.Services.Events;

/// <summary>Handles events of one type.</summary>
public interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}

/// <summary>Sends an event to its consumers.</summary>
public interface IEventPublisher
{
    Task PublishAsync<TEvent>(TEvent @event);
}

/// <summary><see cref="IEventPublisher"/> calling every <see cref="IConsumer{T}"/> registered in the (request's) service provider, in order; a failing consumer is logged and the rest still run.</summary>
public class EventPublisher : IEventPublisher
{
    private readonly IServiceProvider _serviceProvider;

    public EventPublisher(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
        {
            try
            {
                await consumer.HandleEventAsync(@event);
            }
            catch (Exception exception)
            {
                var logger = _serviceProvider.GetService<ILogger>();
                if (logger == null)
                    throw;

                await logger.ErrorAsync($"Event consumer {consumer.GetType().FullName} failed: {exception.Message}", exception);
            }
        }
    }
}
