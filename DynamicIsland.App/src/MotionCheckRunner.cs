/*
 * Runs the overlay through a fixed script of timed steps and logs how smoothly the pill moved in
 * each one, then calls the shutdown callback. Start fills a queue of steps, starts a 16 ms
 * render-priority timer and enters the first step. Each step may run an action once when it is
 * entered and a ramp on every tick. Each tick samples the pill placement and adds one timer
 * interval to the elapsed time. Once a step's duration is reached, Report summarises its
 * frame-to-frame jumps and Advance moves to the next step, so step time counts ticks rather than
 * wall-clock time.
 */
namespace DynamicIsland.App;

using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Threading;
using DynamicIsland.App.Services;
using DynamicIsland.App.Views;
using DynamicIsland.Core.Animation;
using DynamicIsland.Core.Events;

/// <summary>
/// Scripted UI check for the motion system: idle, compact, expanded panel,
/// pull, detach, throw and floating return.
/// </summary>
internal sealed class MotionCheckRunner
{
    private readonly OverlayWindow _overlay;
    private readonly IEventBus _bus;
    private readonly Action _shutdown;
    private readonly DispatcherTimer _sampler;
    private readonly Queue<Step> _steps = new();
    private readonly List<FrameSample> _samples = new();
    /// <summary>
    /// Per-frame trace lines are written only when the variable is exactly "1"; an unset variable
    /// or any other value turns them off.
    /// </summary>
    private readonly bool _trace = Environment.GetEnvironmentVariable("DYNAMICISLAND_TRACE_MOTION") == "1";
    /// <summary>
    /// Null until Start calls Advance for the first time; Tick does nothing while it is null.
    /// </summary>
    private Step? _current;
    /// <summary>
    /// Grows by the timer interval on each tick rather than by measured time, so a late tick still
    /// counts as 16 ms.
    /// </summary>
    private TimeSpan _elapsed;

    public MotionCheckRunner(OverlayWindow overlay, IEventBus bus, Action shutdown)
    {
        _overlay = overlay;
        _bus = bus;
        _shutdown = shutdown;
        // 16 ms is about one frame at 60 Hz; Render priority puts the ticks alongside rendering
        // work on the dispatcher.
        _sampler = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
        _sampler.Tick += (_, _) => Tick();
    }

    public void Start()
    {
        // Both are switched off before any step runs and are never switched back on here.
        _overlay.HoverEnabled = false;
        _overlay.GazeTrackingEnabled = false;

        _steps.Enqueue(new Step("idle", TimeSpan.FromMilliseconds(600), null));
        _steps.Enqueue(new Step("idle->compact", TimeSpan.FromMilliseconds(1100), () => _bus.Publish(CompactEvent())));
        _steps.Enqueue(new Step("compact-settled", TimeSpan.FromMilliseconds(400), null));
        _steps.Enqueue(new Step("compact->expanded", TimeSpan.FromMilliseconds(1300), () => _overlay.ExpandPanel()));
        _steps.Enqueue(new Step("expanded-settled", TimeSpan.FromMilliseconds(500), null));
        _steps.Enqueue(new Step("expanded->compact", TimeSpan.FromMilliseconds(1000), () => _overlay.CollapsePanel()));

        _steps.Enqueue(new Step("pull-setup", TimeSpan.FromMilliseconds(300), () => _overlay.SimulatePullStart(0)));
        // The ramp gets progress from 0 to 1, so 256 ms into this 500 ms step the pull target is
        // 30 * 0.512 = 15.36.
        _steps.Enqueue(new Step("pull-ramp", TimeSpan.FromMilliseconds(500), null, progress => _overlay.SimulatePullTo(30 * progress, 0)));
        _steps.Enqueue(new Step("pull-bounce", TimeSpan.FromMilliseconds(900), () => _overlay.SimulateReleaseGesture(0, 0)));
        _steps.Enqueue(new Step("pull-bounce-rest", TimeSpan.FromMilliseconds(400), null));

        _steps.Enqueue(new Step("detach-setup", TimeSpan.FromMilliseconds(250), () => _overlay.SimulatePullStart(0)));
        // Same pattern as pull-ramp but up to 52, e.g. 26 at progress 0.5.
        _steps.Enqueue(new Step("detach-ramp", TimeSpan.FromMilliseconds(400), null, progress => _overlay.SimulatePullTo(52 * progress, 0)));
        _steps.Enqueue(new Step("detach-place", TimeSpan.FromMilliseconds(800), () => _overlay.SimulateReleaseGesture(0, 0)));

        _steps.Enqueue(new Step("throw-setup", TimeSpan.FromMilliseconds(300), () => _overlay.SimulateFloatingAt(280, 600)));
        _steps.Enqueue(new Step("throw-up", TimeSpan.FromMilliseconds(1400), () => _overlay.SimulateReleaseGesture(0, -2200)));
        // Has no action, so it only records frames after the release in throw-up.
        _steps.Enqueue(new Step("back-home", TimeSpan.FromMilliseconds(1600), null));

        _steps.Enqueue(new Step("panel-setup", TimeSpan.FromMilliseconds(1200), () => _overlay.ExpandPanel()));
        // The action starts the pull once on entry, then the ramp drives it from 0 towards 60
        // across the step's ticks.
        _steps.Enqueue(new Step("panel-drag", TimeSpan.FromMilliseconds(600), () => _overlay.SimulatePullStart(0), progress => _overlay.SimulatePullTo(60 * progress, 0)));
        _steps.Enqueue(new Step("panel-after-drag", TimeSpan.FromMilliseconds(500), () => _overlay.SimulateReleaseGesture(0, 0)));
        _steps.Enqueue(new Step("panel-close", TimeSpan.FromMilliseconds(900), () => _overlay.CollapsePanel()));

        _steps.Enqueue(new Step("float-setup", TimeSpan.FromMilliseconds(350), () => _overlay.SimulateFloatingAt(280, 380)));
        _steps.Enqueue(new Step("float->return", TimeSpan.FromMilliseconds(2000), () => _overlay.SimulateReturnHome()));
        // Advance finishes as soon as this step is dequeued, so its 200 ms never elapses and it is
        // never reported.
        _steps.Enqueue(new Step("done", TimeSpan.FromMilliseconds(200), null));

        _sampler.Start();
        // Runs synchronously, so the first step's action fires before the first tick samples
        // anything.
        Advance();
    }

    private void Advance()
    {
        // Reached only if the queue empties without meeting a "done" step.
        if (_steps.Count == 0)
        {
            Finish();
            return;
        }

        _current = _steps.Dequeue();
        // Cleared per step so Report sees only this step's frames; elapsed restarts at zero so the
        // first ramp call gets progress 0.
        _samples.Clear();
        _elapsed = TimeSpan.Zero;
        if (_current.Label == "done")
        {
            Finish();
            return;
        }

        _current.Action?.Invoke();
    }

    private void Finish()
    {
        _sampler.Stop();
        Log.Info("[MOTION] finished");
        _shutdown();
    }

    private void Tick()
    {
        if (_current is null)
        {
            return;
        }

        // The ramp runs before elapsed is increased, so it never receives exactly 1: in a 500 ms
        // step the last call is at 496 ms, giving 0.992.
        _current.Ramp?.Invoke(Math.Clamp(_elapsed.TotalMilliseconds / _current.Duration.TotalMilliseconds, 0, 1));

        var placement = _overlay.DescribePillPlacement();
        var screenCenterX = _overlay.ScreenCenterXDip();
        _samples.Add(new FrameSample(
            placement.IslandWidth,
            placement.IslandHeight,
            placement.PillCenterX,
            screenCenterX,
            placement.Attachment,
            _overlay.IsAnimating,
            placement.PillTop,
            placement.PillBottom));

        if (_trace)
        {
            Log.Info(string.Create(CultureInfo.InvariantCulture, $"[MOTION-FRAME] {_current.Label} t={_elapsed.TotalMilliseconds:F0} " +
                $"w={placement.IslandWidth:F1} h={placement.IslandHeight:F1} " +
                $"center={placement.PillCenterX:F1} offset={placement.PillCenterX - screenCenterX:F1} " +
                $"win={placement.WindowLeft:F1}/{placement.WindowWidth:F1} " +
                $"att={placement.Attachment} anim={_overlay.IsAnimating}"));
        }

        // A step gets one sample per tick at 0, 16, 32 ms and so on, e.g. 38 samples for 600 ms,
        // since 592 + 16 = 608 reaches 600.
        _elapsed += _sampler.Interval;
        if (_elapsed < _current.Duration)
        {
            return;
        }

        // Report must run before Advance, because Advance clears the samples.
        Report(_current.Label);
        Advance();
    }

    private void Report(string label)
    {
        // With fewer than three samples, only the count is logged and no metrics are computed.
        if (_samples.Count < 3)
        {
            Log.Info($"[MOTION] {label}: sampel kurang ({_samples.Count})");
            return;
        }

        var sizeJumps = new List<double>();
        var centerJumps = new List<double>();
        var bottomJumps = new List<double>();
        for (var i = 1; i < _samples.Count; i++)
        {
            var previous = _samples[i - 1];
            var sample = _samples[i];
            // Width and height changes are summed, e.g. width 120→124 and height 36→35 gives a
            // jump of 5.
            sizeJumps.Add(Math.Abs(sample.Width - previous.Width) + Math.Abs(sample.Height - previous.Height));
            centerJumps.Add(Math.Abs(sample.Center - previous.Center));
            bottomJumps.Add(Math.Abs(sample.Bottom - previous.Bottom));
        }

        var maxSizeJump = sizeJumps.Max();
        var averageSizeJump = sizeJumps.Average();
        var maxCenterJump = centerJumps.Max();
        var averageCenterJump = centerJumps.Average();
        var maxBottomJump = bottomJumps.Max();
        // Measured on every sample, not between samples: the largest distance of the pill centre
        // from the screen centre.
        var maxOffset = _samples.Max(sample => Math.Abs(sample.Center - sample.ScreenCenter));
        var finalSample = _samples[^1];
        var finalOffset = Math.Abs(finalSample.Center - finalSample.ScreenCenter);

        // Keep the extreme direction visible. This distinguishes a right-side
        // overshoot, for example, from a symmetric jitter around the centre.
        var maximumSample = _samples
            .OrderByDescending(sample => Math.Abs(sample.Center - sample.ScreenCenter))
            .First();
        // sizeRatio is the largest size jump divided by the average, e.g. 6 / 1.5 = 4.0. It reads
        // 0 when the average is at most 0.001, to avoid dividing by nearly zero. Invariant culture
        // keeps dots as decimal points, and "end" reports whether the last sample was still
        // animating.
        Log.Info(string.Create(CultureInfo.InvariantCulture,
            $"[MOTION] {label}: frames={_samples.Count} " +
            $"sizeJumpMax={maxSizeJump:F2} sizeRatio={(averageSizeJump > 0.001 ? maxSizeJump / averageSizeJump : 0):F1} " +
            $"centerJumpMax={maxCenterJump:F2} centerJumpAvg={averageCenterJump:F2} " +
            $"centerOffsetMax={maxOffset:F2} signed={maximumSample.Center - maximumSample.ScreenCenter:F2} " +
            $"centerOffsetFinal={finalOffset:F2} " +
            $"bottomJumpMax={maxBottomJump:F2} " +
            $"attachment={_samples[^1].Attachment} " +
            $"end={_samples[^1].Animating switch { true => "MOVING", false => "rest" }}"));
    }

    /// <summary>
    /// Builds the system-alert notification published in idle-&gt;compact. Its 120 s Duration is
    /// longer than the roughly 17.3 s that all the step durations add up to.
    /// </summary>
    private static IslandEvent CompactEvent() => new()
    {
        Kind = IslandEventKind.Notification,
        Source = EventSource.System,
        Priority = EventPriority.SystemAlert,
        Title = "Baterai lemah",
        Detail = "18% · sambungkan charger",
        Glyph = "\uE7BA",
        Accent = "#F5A623",
        Duration = TimeSpan.FromSeconds(120),
    };

    /// <summary>
    /// Action runs once when the step is entered; Ramp runs on every tick with the clamped progress
    /// through the step.
    /// </summary>
    private sealed record Step(string Label, TimeSpan Duration, Action? Action, Action<double>? Ramp = null);
    /// <summary>
    /// One tick's snapshot of the pill placement, the screen centre and whether the overlay was
    /// animating, all taken at the same moment.
    /// </summary>
    private readonly record struct FrameSample(
        double Width,
        double Height,
        double Center,
        double ScreenCenter,
        NotchAttachment Attachment,
        bool Animating,
        double Top,
        double Bottom);
}
