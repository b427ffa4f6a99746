/*
 * Puts the overlay through a fixed, ordered list of named states. After each state settles, it
 * writes a log line that the state is ready, followed by its layout description. Start disables
 * hover and gaze tracking, queues every shot and starts a 50 ms dispatcher timer. Each tick of
 * that timer calls Pump. BeginNext dequeues a shot and runs its action, and then Pump waits for
 * the overlay to stop animating. Once it has, Pump counts down the shot's hold time and moves on.
 * Nothing resets the overlay between shots, so each shot starts from whatever the previous ones
 * left behind. The shutdown callback runs when the queue runs out or the "done" shot is reached.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using DynamicIsland.App.Services;
using DynamicIsland.App.Views;
using DynamicIsland.Core.Events;
using DynamicIsland.Core.Settings;
using DynamicIsland.Core.State;

namespace DynamicIsland.App;

/// <summary>
/// Cycles the island through its visible states so the renderer can be
/// captured headlessly. Each state is held for its hold time once its
/// animation has settled, and its layout is logged.
/// </summary>
internal sealed class ScreenshotRunner
{
    /// <summary>
    /// One queued state. Remaining starts as the hold time and is only counted down after the state
    /// has settled. Elapsed measures how long the settle wait has taken so far.
    /// </summary>
    private sealed class Shot
    {
        public Shot(string name, Action? action, TimeSpan hold)
        {
            Name = name;
            Action = action;
            Remaining = hold;
        }

        public string Name { get; }
        public Action? Action { get; }
        public TimeSpan Remaining { get; set; }
        public TimeSpan Elapsed { get; set; }
    }

    private readonly OverlayWindow _overlay;
    private readonly IslandStateManager _state;
    private readonly IEventBus _bus;
    private readonly Queue<Shot> _shots = new();
    private readonly Action _shutdown;
    private readonly DispatcherTimer _driver;
    private Shot? _active;
    /// <summary>
    /// True from the moment a shot's action runs until the overlay stops animating or the 3 s bound
    /// passes. While it is true, Remaining is not decremented.
    /// </summary>
    private bool _waitingForRest;

    public ScreenshotRunner(
        OverlayWindow overlay,
        IslandStateManager state,
        IEventBus bus,
        Action shutdown)
    {
        _overlay = overlay;
        _state = state;
        _bus = bus;
        _shutdown = shutdown;
        // Every wait is measured in 50 ms steps, so both the settle wait and the hold are rounded
        // up to whole ticks.
        _driver = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _driver.Tick += (_, _) => Pump();
    }

    public void Start()
    {
        _overlay.HoverEnabled = false;
        // Verification must be repeatable: nothing may depend on where the
        // pointer happens to be or where the user is looking.
        _overlay.GazeTrackingEnabled = false;

        // A null action leaves the island as it started, so this shot captures the untouched idle
        // state.
        _shots.Enqueue(new Shot("idle", null, TimeSpan.FromSeconds(3)));
        // This state is reached by publishing on the event bus rather than by calling the overlay.
        // The event's 60 s Duration outlasts the 6 s hold of this shot.
        _shots.Enqueue(new Shot("volume", () =>
            _bus.Publish(new IslandEvent
            {
                Kind = IslandEventKind.VolumeChanged,
                Source = EventSource.System,
                Priority = EventPriority.Passive,
                Title = "Volume 44%",
                Detail = "Speaker",
                Glyph = "\uE767",
                Accent = "#5B8CFF",
                Duration = TimeSpan.FromSeconds(60),
            }), TimeSpan.FromSeconds(6)));
        _shots.Enqueue(new Shot("compact", () =>
            _bus.Publish(new IslandEvent
            {
                Kind = IslandEventKind.BatteryLow,
                Source = EventSource.Battery,
                Priority = EventPriority.SystemAlert,
                Title = "Baterai lemah",
                Detail = "18% · sambungkan charger",
                Glyph = "\uE7BA",
                Accent = "#F5A623",
                Duration = TimeSpan.FromSeconds(60),
            }), TimeSpan.FromSeconds(5)));
        // This and the later shots act on whatever the earlier shots left behind, so reordering
        // the queue changes what each one captures.
        _shots.Enqueue(new Shot("expanded", () => _overlay.ExpandPanel(), TimeSpan.FromSeconds(5)));
        _shots.Enqueue(new Shot("clipboard", () => _overlay.ShowSampleClipboardPanel(), TimeSpan.FromSeconds(5)));
        _shots.Enqueue(new Shot("notifications", () => _overlay.ShowSampleNotificationPanel(), TimeSpan.FromSeconds(5)));
        _shots.Enqueue(new Shot("generic", () => _overlay.ShowSampleGenericPanel("Teams", "Notification · SystemAlert", "Rapat dimulai 5 menit lagi. Tautan rapat sudah dikirim ke email Anda."), TimeSpan.FromSeconds(5)));
        // Both calls run inside one action, so the settle wait and the single layout log cover the
        // combined result.
        _shots.Enqueue(new Shot("media", () =>
        {
            _overlay.ShowSampleMediaPanel();
            _overlay.ExpandPanel();
        }, TimeSpan.FromSeconds(5)));
        _shots.Enqueue(new Shot("level-controls", () =>
        {
            _overlay.SetSampleLevels(44, false, 72);
            _overlay.ShowLevelPanel();
        }, TimeSpan.FromSeconds(5)));
        _shots.Enqueue(new Shot("chat", () => _overlay.ShowSampleChatAiPanel(), TimeSpan.FromSeconds(5)));
        _shots.Enqueue(new Shot("agent", () => _overlay.ShowSampleAgentPanel(), TimeSpan.FromSeconds(5)));
        _shots.Enqueue(new Shot("teleprompter", () => _overlay.ShowSampleTeleprompterPanel(), TimeSpan.FromSeconds(4)));
        _shots.Enqueue(new Shot("launcher", () => _overlay.ShowSampleLauncherPanel(), TimeSpan.FromSeconds(4)));
        _shots.Enqueue(new Shot("widgets", () => _overlay.ShowSampleWidgetsPanel(), TimeSpan.FromSeconds(4)));
        _shots.Enqueue(new Shot("shelf", () => _overlay.ShowSampleShelfPanel(), TimeSpan.FromSeconds(4)));
        _shots.Enqueue(new Shot("page-media", () => _overlay.ShowSamplePages(IslandPage.Music), TimeSpan.FromSeconds(4)));
        _shots.Enqueue(new Shot("page-chat", () => _overlay.ShowSamplePages(IslandPage.ChatAi), TimeSpan.FromSeconds(4)));
        _shots.Enqueue(new Shot("page-level", () => _overlay.ShowSamplePages(IslandPage.Level), TimeSpan.FromSeconds(4)));
        // Nothing restores Density afterwards, so the value set by the last density shot
        // (Comfortable) stays in effect for every shot queued after it.
        _shots.Enqueue(new Shot("density-compact", () =>
        {
            _overlay.Density = IslandDensity.Compact;
            _overlay.SimulatePull(0);
        }, TimeSpan.FromSeconds(4)));
        _shots.Enqueue(new Shot("density-aired", () =>
        {
            _overlay.Density = IslandDensity.Aired;
            _overlay.SimulatePull(0);
        }, TimeSpan.FromSeconds(4)));
        _shots.Enqueue(new Shot("density-comfortable", () =>
        {
            _overlay.Density = IslandDensity.Comfortable;
            _overlay.SimulatePull(0);
        }, TimeSpan.FromSeconds(4)));
        // Horizontal drags while the island stays attached.
        _shots.Enqueue(new Shot("attached-shift", () =>
        {
            // The panel is collapsed first, so the drag starts from the collapsed island rather
            // than from the panel opened by earlier shots.
            _overlay.CollapsePanel();
            _overlay.SimulateAttachedDrag(-260, 0);
        }, TimeSpan.FromSeconds(4)));
        _shots.Enqueue(new Shot("attached-edge", () =>
        {
            _overlay.ShowSampleMediaPanel();
            _overlay.SimulateAttachedDrag(5000, 0);
        }, TimeSpan.FromSeconds(4)));
        _shots.Enqueue(new Shot("pull", () =>
        {
            _overlay.CollapsePanel();
            _overlay.SimulatePull(24);
        }, TimeSpan.FromSeconds(4)));
        _shots.Enqueue(new Shot("floating", () => _overlay.SimulateFloatingAt(560, 420),
            TimeSpan.FromSeconds(4)));
        // The tear neck itself, at three points of the journey.
        _shots.Enqueue(new Shot("goo-early", () => _overlay.SimulateTearAt(0.15), TimeSpan.FromSeconds(4)));
        _shots.Enqueue(new Shot("goo-waist", () => _overlay.SimulateTearAt(0.45), TimeSpan.FromSeconds(4)));
        _shots.Enqueue(new Shot("goo-broken", () => _overlay.SimulateTearAt(0.68), TimeSpan.FromSeconds(4)));
        _shots.Enqueue(new Shot("returned", () => _overlay.SimulateReturnHome(), TimeSpan.FromSeconds(4)));
        // BeginNext ends the run as soon as this shot is dequeued, so its 500 ms hold is never
        // counted down.
        _shots.Enqueue(new Shot("done", () => { }, TimeSpan.FromMilliseconds(500)));

        _driver.Start();
        // Called directly so the first shot's action runs now instead of one tick later.
        BeginNext();
    }

    private void Pump()
    {
        if (_waitingForRest)
        {
            // Elapsed grows by 50 ms per tick, so the 3 s bound is first exceeded at 3050 ms, on
            // the 61st tick.
            _active!.Elapsed += _driver.Interval;
            // Wait for the animation to settle, bounded at 3s so a state that
            // never comes to rest cannot stall the run.
            if (!_overlay.IsAnimating || _active.Elapsed > TimeSpan.FromSeconds(3))
            {
                _waitingForRest = false;
                // The extra 300 ms is added to the hold. For example, idle's 3 s becomes 3.3 s,
                // which is 66 ticks after the state is reported ready.
                _active.Remaining += TimeSpan.FromMilliseconds(300);
                Log.Info($"[SHOTS] state={_active.Name} ready");
                // The layout is logged once per shot, at the moment it settles, not at the end of
                // the hold.
                Log.Info($"[SHOTS] {_overlay.DescribeLayout(_active.Name)}");
            }
            return;
        }

        if (_active == null)
        {
            BeginNext();
            return;
        }

        _active.Remaining -= _driver.Interval;
        // Moves on only once Remaining reaches zero or below, so a hold that is not a multiple of
        // 50 ms still lasts a whole number of ticks.
        if (_active.Remaining > TimeSpan.Zero) return;

        _active = null;
        BeginNext();
    }

    /// <summary>
    /// Stops the timer before calling shutdown, so Pump is not called again for this run once
    /// shutdown has been triggered.
    /// </summary>
    private void BeginNext()
    {
        if (_shots.Count == 0)
        {
            _driver.Stop();
            Log.Info("[SHOTS] finished");
            _shutdown();
            return;
        }

        _active = _shots.Dequeue();
        // The action runs synchronously on the dispatcher thread before the settle wait begins, so
        // any animation it starts is already visible to the next check of IsAnimating.
        _active.Action?.Invoke();
        if (_active.Name == "done")
        {
            _driver.Stop();
            Log.Info("[SHOTS] finished");
            _shutdown();
            return;
        }
        _waitingForRest = true;
        // Elapsed is reset here so that the 3 s settle bound applies to each shot on its own.
        _active.Elapsed = TimeSpan.Zero;
    }
}
