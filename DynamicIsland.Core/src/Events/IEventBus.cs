/*
 * Carries island events from Publish to handlers registered through Subscribe, which returns a
 * disposable handle.
 */
namespace DynamicIsland.Core.Events;

public interface IEventBus
{
    void Publish(IslandEvent evt);

    IDisposable Subscribe(Action<IslandEvent> handler);
}
