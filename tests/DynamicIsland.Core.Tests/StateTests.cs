/*
 * Drives IslandStateManager through event handling, ticking and user or system commands. The tests
 * check which event is current, what waits in the pending queue and which shape the island shows.
 * ExpandedDeck page navigation, geometry scaling and the wheel gate are tested alongside. Tests
 * subscribe to the manager's Changed event to check shape, pending count and whether the user
 * caused each change. Time moves only when a test calls Tick or Advance with an explicit span.
 */
using DynamicIsland.Core.Animation;
using DynamicIsland.Core.Events;
using DynamicIsland.Core.State;

namespace DynamicIsland.Core.Tests;

public sealed class StateTests
{
    /// <summary>
    /// Fixed base time: events are built at whole-second offsets from it, so their age order is
    /// explicit.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private static IslandEvent Event(IslandEventKind kind, EventSource source, EventPriority priority, int second) =>
        new() { Kind = kind, Source = source, Priority = priority, Timestamp = T0.AddSeconds(second) };

    [Fact]
    public void QueueShowsByPriorityThenOldestAndTimesOut()
    {
        var manager = new IslandStateManager();
        var changes = new List<IslandStateChangedEventArgs>();
        manager.Changed += (_, e) => changes.Add(e);
        var media = Event(IslandEventKind.MediaStarted, EventSource.Media, EventPriority.Passive, 0);
        var volume = Event(IslandEventKind.VolumeChanged, EventSource.Volume, EventPriority.Passive, 1);
        var battery = Event(IslandEventKind.BatteryLow, EventSource.Battery, EventPriority.SystemAlert, 2);

        // Media arrives first, then volume, then a higher-priority battery alert, which takes over
        // as current while the other two queue.
        manager.Handle(media);
        manager.Handle(volume);
        manager.Handle(battery);

        Assert.Same(battery, manager.Current);
        Assert.Equal(IslandShape.Compact, changes[^1].Shape);
        Assert.Equal(2, changes[^1].PendingCount);
        Assert.False(changes[^1].ChangedByUser);
        // Each tick is sized to end one card: 5 s ends the battery alert, 4.5 s the media card and
        // 2.2 s the volume card, after which the island goes idle. Media shows before volume
        // because it is older at equal priority.
        manager.Tick(TimeSpan.FromSeconds(5));
        Assert.Same(media, manager.Current);
        manager.Tick(TimeSpan.FromSeconds(4.5));
        Assert.Same(volume, manager.Current);
        manager.Tick(TimeSpan.FromSeconds(2.2));
        Assert.Null(manager.Current);
        Assert.Equal(IslandShape.Idle, manager.Shape);
    }

    [Fact]
    public void SameCoalesceKeyReplacesInsteadOfQueueing()
    {
        var manager = new IslandStateManager();
        // The second volume event replaces the first queued one instead of queueing behind it.
        manager.Handle(Event(IslandEventKind.BatteryLow, EventSource.Battery, EventPriority.SystemAlert, 0));
        manager.Handle(Event(IslandEventKind.VolumeChanged, EventSource.Volume, EventPriority.Passive, 1));
        var latest = Event(IslandEventKind.VolumeChanged, EventSource.Volume, EventPriority.Passive, 2);
        manager.Handle(latest);

        Assert.Same(latest, Assert.Single(manager.Pending));

        var current = Event(IslandEventKind.BatteryLow, EventSource.Battery, EventPriority.SystemAlert, 3);
        // A new battery alert replaces the current battery card rather than queueing, so only the
        // volume event stays pending.
        manager.Handle(current);
        Assert.Same(current, manager.Current);
        Assert.Single(manager.Pending);

        // Distinct messages queue; only an exact repeat replaces one.
        IslandEvent Message(string from) => new()
        {
            Kind = IslandEventKind.SocialMessage, Source = EventSource.Social,
            Priority = EventPriority.UserInteraction, Title = from, Detail = "halo",
        };
        // Pending already holds the volume event. Two distinct messages add two more, and the
        // exact repeat from the same sender replaces its twin, so the count is 1 + 2 = 3.
        manager.Handle(Message("Rina"));
        manager.Handle(Message("Budi"));
        manager.Handle(Message("Rina"));
        Assert.Equal(3, manager.Pending.Count);
    }

    [Fact]
    public void TimerFinishReplacesRunningCardWithoutRequeueingIt()
    {
        var manager = new IslandStateManager();
        manager.Handle(new IslandEvent
        {
            Kind = IslandEventKind.TimerUpdated, Source = EventSource.System, Priority = EventPriority.Passive,
            Title = "Timer 0:00", Duration = TimeSpan.FromSeconds(2),
        });
        var finished = new IslandEvent
        {
            Kind = IslandEventKind.TimerFinished, Source = EventSource.System, Priority = EventPriority.SystemAlert,
            Title = "Waktu habis", Duration = TimeSpan.FromSeconds(6),
        };
        // The finished timer takes the running timer's place, and the running card is not put back
        // in the queue.
        manager.Handle(finished);

        Assert.Same(finished, manager.Current);
        Assert.Empty(manager.Pending);
        // The finished card's own six-second duration ends it.
        manager.Tick(TimeSpan.FromSeconds(6));
        Assert.Equal(IslandShape.Idle, manager.Shape);
    }

    [Fact]
    public void FullQueuePostsOneOverloadNotice()
    {
        // With room for two pending events, the media and notification events fill the queue and
        // later arrivals overflow it. The expected result drops the passive media event and adds a
        // single overload notice on top, leaving three pending.
        var manager = new IslandStateManager(maxPending: 2);
        manager.Handle(Event(IslandEventKind.BatteryLow, EventSource.Battery, EventPriority.SystemAlert, 0));
        manager.Handle(Event(IslandEventKind.MediaStarted, EventSource.Media, EventPriority.Passive, 1));
        manager.Handle(Event(IslandEventKind.Notification, EventSource.Notification, EventPriority.UserInteraction, 2));
        manager.Handle(Event(IslandEventKind.SocialMessage, EventSource.Social, EventPriority.UserInteraction, 3));
        manager.Handle(Event(IslandEventKind.PrivacyCamera, EventSource.Privacy, EventPriority.UserInteraction, 4));

        var pending = manager.Pending;
        Assert.Single(pending, e => e.Kind == IslandEventKind.SystemOverloaded);
        Assert.DoesNotContain(pending, e => e.Kind == IslandEventKind.MediaStarted);
        Assert.Equal(3, pending.Count);
    }

    [Fact]
    public void UserExpandCollapseAndSystemHideRestore()
    {
        var manager = new IslandStateManager();
        var byUser = new List<bool>();
        manager.Changed += (_, e) => byUser.Add(e.ChangedByUser);

        // The expected flags trace five changes: Expand (user), Hide (system), the queued
        // notification, Show, and Collapse (user).
        manager.Expand();
        manager.Hide();
        // While hidden, a new event waits in the queue instead of changing the shape.
        manager.Handle(Event(IslandEventKind.Notification, EventSource.Notification, EventPriority.UserInteraction, 0));
        Assert.Equal(IslandShape.Hidden, manager.Shape);
        Assert.Single(manager.Pending);

        // Show restores the expanded shape that was active before Hide, and an expanded island
        // does not time out even after a minute.
        manager.Show();
        Assert.Equal(IslandShape.Expanded, manager.Shape);
        manager.Tick(TimeSpan.FromMinutes(1));
        Assert.Equal(IslandShape.Expanded, manager.Shape);

        manager.Collapse();
        // Collapsing moves to compact, with the queued notification now current.
        Assert.Equal(IslandShape.Compact, manager.Shape);
        Assert.Equal(IslandEventKind.Notification, manager.Current!.Kind);
        Assert.Equal(new[] { true, false, false, false, true }, byUser);
    }

    [Fact]
    public void HiddenIdleIslandPeeksQueuedEventOnShow()
    {
        var manager = new IslandStateManager();
        // A second Hide and user expand or collapse events while hidden must not leave an expanded
        // state behind, since Show ends in compact. The timer event only queues.
        manager.Hide();
        manager.Hide();
        manager.Handle(new IslandEvent { Kind = IslandEventKind.UserExpand });
        manager.Handle(new IslandEvent { Kind = IslandEventKind.UserCollapse });
        manager.Handle(Event(IslandEventKind.TimerFinished, EventSource.System, EventPriority.SystemAlert, 0));

        // Showing an idle island promotes the queued timer event to current in the compact shape
        // and empties the queue.
        manager.Show();

        Assert.Equal(IslandShape.Compact, manager.Shape);
        Assert.Equal(IslandEventKind.TimerFinished, manager.Current!.Kind);
        Assert.Empty(manager.Pending);
    }

    [Fact]
    public void DeckWrapsPrimaryPagesAndBlocksAutoChoiceAfterUser()
    {
        var deck = new ExpandedDeck();
        // Only Level is made available among the extra pages, so Devices is refused as the home
        // page while Music is accepted.
        deck.SetAvailable(new[] { IslandPage.Level });

        Assert.True(deck.ApplyHomePage(IslandPage.Music));
        Assert.False(deck.ApplyHomePage(IslandPage.Devices));
        // From Music, two steps back land on Settings and one step forward lands on Clipboard,
        // wrapping around the primary pages.
        Assert.True(deck.Navigate(-2));
        Assert.Equal(IslandPage.Settings, deck.Current);
        Assert.True(deck.Navigate(1));
        Assert.Equal(IslandPage.Clipboard, deck.Current);
        // Once the user has navigated, an automatic preference is refused until Reset clears that.
        Assert.False(deck.Prefer(IslandPage.ChatAi));

        deck.Reset();
        Assert.True(deck.Prefer(IslandPage.ChatAi));
        Assert.Equal(IslandPage.ChatAi, deck.Current);
    }

    [Fact]
    public void DeckAuxiliaryPagesStayOutsideTheWrap()
    {
        var deck = new ExpandedDeck();
        // Duplicate entries in the available list are accepted.
        deck.SetAvailable(new[] { IslandPage.Level, IslandPage.Level });

        // Shelf is not available, so Select refuses it. Level is selectable but sits outside the
        // primary wrap, which is reported as index -1.
        Assert.False(deck.Select(IslandPage.Shelf));
        Assert.True(deck.Select(IslandPage.Level));
        Assert.Equal(-1, deck.Index);
        // Moving back from an auxiliary page re-enters the wrap at Settings.
        Assert.True(deck.Navigate(-1));
        Assert.Equal(IslandPage.Settings, deck.Current);

        // SelectForced shows Shelf regardless of availability and adds it to the deck, which now
        // counts the primary pages plus Level and Shelf.
        deck.SelectForced(IslandPage.Shelf);
        Assert.Equal(IslandPage.Shelf, deck.Current);
        Assert.Equal(ExpandedDeck.PrimaryCount + 2, deck.Count);

        // Clearing availability while on an auxiliary page falls back to Clipboard.
        deck.SetAvailable(Array.Empty<IslandPage>());
        Assert.Equal(IslandPage.Clipboard, deck.Current);
    }

    [Fact]
    public void GeometryFollowsShapeAndScale()
    {
        Assert.Equal(IslandGeometry.Alert, IslandGeometryFor.Shape(IslandShape.Compact));
        // CompactWith(false) gives a robot scale of 0, while ClockWith(true) keeps compact opacity
        // at 1.
        Assert.Equal(0, IslandGeometryFor.CompactWith(false).RobotScale);
        Assert.Equal(1, IslandGeometryFor.ClockWith(true).CompactOpacity);

        // Idle geometry scaled by the two factors becomes 162 × 36. Expanded geometry passes
        // through unscaled, and invalid factors (NaN, negative) leave the geometry unchanged.
        var scaled = IslandGeometryFor.ScaledForShape(IslandGeometry.Idle, IslandShape.Idle, 1.2, 0.9);
        Assert.Equal(162, scaled.Width);
        Assert.Equal(36, scaled.Height);
        Assert.Equal(IslandGeometry.Music,
            IslandGeometryFor.ScaledForShape(IslandGeometry.Music, IslandShape.Expanded, 1.2, 0.9));
        Assert.Equal(IslandGeometry.Idle,
            IslandGeometryFor.ScaledForShape(IslandGeometry.Idle, IslandShape.Idle, double.NaN, -1));
    }

    [Fact]
    public void WheelGateStepsOncePerNotchWithCooldown()
    {
        var gate = new WheelScrollGate();

        // 60 is half a notch, so nothing fires until a second 60 completes 120 and yields one
        // step.
        Assert.Equal(0, gate.Feed(60));
        Assert.Equal(1, gate.Feed(60));
        // A full notch right after a step is swallowed by the cooldown. After 130 ms a notch
        // passes again, here as a backward step.
        Assert.Equal(0, gate.Feed(120));
        gate.Advance(TimeSpan.FromMilliseconds(130));
        Assert.Equal(-1, gate.Feed(-120));

        // A long idle gap clears the accumulated delta and ends the cooldown.
        gate.Advance(TimeSpan.FromMilliseconds(500));
        Assert.Equal(0, gate.Accumulated);
        Assert.False(gate.IsCoolingDown);
    }
}
