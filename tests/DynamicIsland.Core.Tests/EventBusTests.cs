/*
 * Covers subscription lifetime on the event bus: disposing a subscription handle stops delivery to
 * that handler only, disposing the bus stops delivery to all, and a handler may dispose its own
 * handle during a publish.
 */
using DynamicIsland.Core.Events;

namespace DynamicIsland.Core.Tests;

public sealed class EventBusTests
{
    [Fact]
    public void PublishReachesSubscribersUntilUnsubscribedOrDisposed()
    {
        var bus = new EventBus();
        var first = new List<IslandEventKind>();
        var second = new List<IslandEventKind>();
        var handle = bus.Subscribe(evt => first.Add(evt.Kind));
        bus.Subscribe(evt => second.Add(evt.Kind));

        // Both handlers see the first event; after handle.Dispose only the second sees BatteryLow,
        // and after bus.Dispose nobody sees Notification.
        bus.Publish(new IslandEvent { Kind = IslandEventKind.VolumeChanged });
        handle.Dispose();
        bus.Publish(new IslandEvent { Kind = IslandEventKind.BatteryLow });
        bus.Dispose();
        bus.Publish(new IslandEvent { Kind = IslandEventKind.Notification });

        Assert.Equal([IslandEventKind.VolumeChanged], first);
        Assert.Equal([IslandEventKind.VolumeChanged, IslandEventKind.BatteryLow], second);
    }

    [Fact]
    public void HandlerMayUnsubscribeItselfWhilePublishing()
    {
        var bus = new EventBus();
        var calls = 0;
        IDisposable? handle = null;
        // handle is assigned by Subscribe before the first Publish, so it is set when the handler
        // runs.
        handle = bus.Subscribe(_ =>
        {
            calls++;
            handle!.Dispose();
        });

        bus.Publish(new IslandEvent());
        bus.Publish(new IslandEvent());

        // The second publish finds the handler already removed, so it ran exactly once.
        Assert.Equal(1, calls);
    }
}
