namespace DynamicIsland.Core.Events;

/// <summary>
/// Hands each published event to every subscriber, synchronously on the publishing thread.
/// Providers and timers publish from their own threads, so the handler list is copied under a
/// lock and the handlers run outside it; a handler may then subscribe or unsubscribe freely.
/// </summary>
public sealed class EventBus : IEventBus, IDisposable
{
    private readonly object _gate = new();
    private readonly List<Action<IslandEvent>> _handlers = [];
    private bool _disposed;

    public void Publish(IslandEvent evt)
    {
        Action<IslandEvent>[] handlers;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            handlers = [.. _handlers];
        }

        foreach (var handler in handlers)
        {
            handler(evt);
        }
    }

    public IDisposable Subscribe(Action<IslandEvent> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (_gate)
        {
            if (!_disposed)
            {
                _handlers.Add(handler);
            }
        }

        return new Subscription(this, handler);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _handlers.Clear();
        }
    }

    private void Remove(Action<IslandEvent> handler)
    {
        lock (_gate)
        {
            _handlers.Remove(handler);
        }
    }

    private sealed class Subscription(EventBus bus, Action<IslandEvent> handler) : IDisposable
    {
        private EventBus? _bus = bus;

        public void Dispose() => Interlocked.Exchange(ref _bus, null)?.Remove(handler);
    }
}
