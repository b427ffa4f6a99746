/*
 * Plays every MochiMood on the overlay twice, first with the Black palette and then with Cream,
 * holding each long enough to be watched, then calls the shutdown callback. Start turns off hover
 * and gaze tracking, publishes a long passive media event, fills the queue and shows the first
 * step at once. After that, a 50 ms timer counts down the active step, and BeginNext dequeues the
 * next one until the queue is empty.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using DynamicIsland.App.Services;
using DynamicIsland.App.Views;
using DynamicIsland.Core.Events;
using DynamicIsland.Core.Robot;

namespace DynamicIsland.App;

/// <summary>
/// Memamerkan setiap ekspresi per-palet dengan cukup lama agar tampilannya bisa diamati,
/// bukan cuma state internalnya.
/// </summary>
internal sealed class ExpressionRunner
{
    private readonly OverlayWindow _overlay;
    private readonly IEventBus _bus;
    private readonly Action _shutdown;
    private readonly DispatcherTimer _driver;
    private readonly Queue<Step> _queue = new();
    private Step? _active;
    /// <summary>
    /// Time left for the active step, reduced by the timer's nominal interval on each tick rather
    /// than by the wall clock.
    /// </summary>
    private TimeSpan _remaining;

    public ExpressionRunner(OverlayWindow overlay, IEventBus bus, Action shutdown)
    {
        _overlay = overlay;
        _bus = bus;
        _shutdown = shutdown;
        _driver = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _driver.Tick += (_, _) => Pump();
    }

    public void Start()
    {
        _overlay.HoverEnabled = false;
        _overlay.GazeTrackingEnabled = false;
        _bus.Publish(new IslandEvent { Kind = IslandEventKind.MediaTrackChanged, Source = EventSource.Media, Priority = EventPriority.Passive, Title = "Mochi Solo", Detail = "10 ekspresi, 2 palet", Accent = "#C86BFF", Duration = TimeSpan.FromMinutes(10) });

        // Mood demi mood dulu pada palet default, lalu ulang pada palet cream.
        foreach (MochiMood mood in Enum.GetValues<MochiMood>())
        {
            var captured = mood;
            // Each step sets the palette before the mood, so every step fixes both no matter what
            // the previous step left.
            _queue.Enqueue(new Step("mood-" + Name(mood), () => { _overlay.ForcePalette(MochiPalette.Black); _overlay.ForceMood(captured); }));
        }
        foreach (MochiMood mood in Enum.GetValues<MochiMood>())
        {
            var captured = mood;
            _queue.Enqueue(new Step("cream-" + Name(mood), () => { _overlay.ForcePalette(MochiPalette.Cream); _overlay.ForceMood(captured); }));
        }

        _driver.Start();
        // Called right after the timer starts so the first mood shows without waiting for a tick.
        BeginNext();
    }

    private static string Name(MochiMood mood) => mood.ToString().ToLowerInvariant();

    private void Pump()
    {
        if (_active is null)
        {
            BeginNext();
            return;
        }
        // 1.4 s / 50 ms = 28 ticks: after the 28th tick _remaining is exactly zero, the check
        // below fails and the next step begins; a busy dispatcher that ticks late stretches the
        // hold.
        _remaining -= _driver.Interval;
        if (_remaining > TimeSpan.Zero)
        {
            return;
        }
        _active = null;
        BeginNext();
    }

    private void BeginNext()
    {
        if (_queue.Count == 0)
        {
            _driver.Stop();
            Log.Info("[EXPR] finished");
            _shutdown();
            return;
        }
        _active = _queue.Dequeue();
        _remaining = TimeSpan.FromSeconds(1.4);
        _active.Action();
        Log.Info($"[EXPR] state={_active.Name} ready");
    }

    private sealed class Step
    {
        public Step(string name, Action action) { Name = name; Action = action; }
        public string Name { get; }
        public Action Action { get; }
    }
}
