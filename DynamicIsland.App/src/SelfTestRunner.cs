/*
 * Runs a fixed sequence of overlay states without user input and collects a text report. The
 * report contains the screens, a layout description after each step, an idle CPU measurement and
 * the process's resource usage. Pump is driven by a 50 ms timer: it counts down the wait of the
 * step at the head of the queue, then dequeues it, runs its action and queues a layout description
 * for when the dispatcher is idle. The IDLE-CPU-PROBE step pauses Pump with _idleMeasuring while a
 * separate 3 s timer measures CPU use, then queues FINAL. WriteReport writes every collected line
 * to both the log and the console before shutdown is called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Windows.Threading;
using DynamicIsland.App.Platform;
using DynamicIsland.App.Services;
using DynamicIsland.App.Views;
using DynamicIsland.Core.Events;
using DynamicIsland.Core.State;

namespace DynamicIsland.App;

/// <summary>
/// Verifies the island without a human: cycles every state, logs the layout,
/// and samples CPU while idle.
/// </summary>
internal sealed class SelfTestRunner
{
    /// <summary>
    /// Unlike a screenshot shot, a step's wait is counted down before its action runs, not after.
    /// </summary>
    private sealed class TestStep
    {
        public TestStep(string label, TimeSpan wait, Action? action)
        {
            Label = label;
            WaitRemaining = wait;
            Action = action;
        }

        public string Label { get; }
        public TimeSpan WaitRemaining { get; set; }
        public Action? Action { get; }
    }

    private readonly OverlayWindow _overlay;
    private readonly IslandStateManager _state;
    private readonly IEventBus _bus;
    private readonly Queue<TestStep> _steps = new();
    private readonly List<string> _report = new();
    /// <summary>
    /// Started at construction, so the TotalCpu line reports time since this runner was created.
    /// </summary>
    private readonly Stopwatch _total = Stopwatch.StartNew();
    private readonly Action _shutdown;
    private readonly DispatcherTimer _driver;
    /// <summary>
    /// While set, Pump does nothing, so the queue is frozen during the probe's 3 s measurement.
    /// </summary>
    private bool _idleMeasuring;

    public SelfTestRunner(
        OverlayWindow overlay,
        IslandStateManager state,
        IEventBus bus,
        Action shutdown)
    {
        _overlay = overlay;
        _state = state;
        _bus = bus;
        _shutdown = shutdown;
        // Waits advance in 50 ms steps. For example, a 700 ms wait reaches zero after 14 ticks,
        // and the action runs on the 15th tick, about 750 ms after the timer starts.
        _driver = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _driver.Tick += (_, _) => Pump();
    }

    public void Start()
    {
        // Runs first so the report opens with the screen section, before the header that the step
        // lines follow.
        LogScreens();

        _steps.Enqueue(new TestStep("IDLE", TimeSpan.FromMilliseconds(700), null));
        _steps.Enqueue(new TestStep("COMPACT", TimeSpan.FromMilliseconds(250),
            () => PublishTrack()));
        // A step with no action only records the layout again. Pairing it with COMPACT samples the
        // same state shortly after the change and again once it has settled.
        _steps.Enqueue(new TestStep("COMPACT-SETTLED", TimeSpan.FromMilliseconds(900), null));
        _steps.Enqueue(new TestStep("EXPANDED", TimeSpan.FromMilliseconds(250),
            () => _overlay.ExpandPanel()));
        _steps.Enqueue(new TestStep("EXPANDED-SETTLED", TimeSpan.FromMilliseconds(900), null));
        _steps.Enqueue(new TestStep("COLLAPSED", TimeSpan.FromMilliseconds(250),
            () => _overlay.CollapsePanel()));
        _steps.Enqueue(new TestStep("FORCE-IDLE", TimeSpan.FromMilliseconds(900),
            () => ForceIdle()));
        _steps.Enqueue(new TestStep("HIDDEN", TimeSpan.FromMilliseconds(400),
            () => _overlay.SetSystemHidden(true)));
        _steps.Enqueue(new TestStep("RESTORED", TimeSpan.FromMilliseconds(400),
            () => _overlay.SetSystemHidden(false)));
        _steps.Enqueue(new TestStep("IDLE-AGAIN", TimeSpan.FromMilliseconds(900), null));
        // The probe begins only after this 3 s wait, and then measures for another 3 s of its own.
        _steps.Enqueue(new TestStep("IDLE-CPU-PROBE", TimeSpan.FromSeconds(3),
            () => BeginIdleProbe()));

        _driver.Start();
    }

    private void Pump()
    {
        if (_idleMeasuring) return;
        if (_steps.Count == 0)
        {
            _driver.Stop();
            WriteReport();
            _shutdown();
            return;
        }

        // Peek keeps the step at the head of the queue while its wait is counted down across
        // ticks.
        var step = _steps.Peek();
        if (step.WaitRemaining > TimeSpan.Zero)
        {
            step.WaitRemaining -= _driver.Interval;
            return;
        }

        var current = _steps.Dequeue();
        current.Action?.Invoke();

        // No layout line is recorded for the probe step. Pump stays paused until the probe's timer
        // clears _idleMeasuring.
        if (current.Label == "IDLE-CPU-PROBE")
        {
            _idleMeasuring = true;
            return;
        }
        // FINAL has a zero wait, so it runs on the first tick after the probe finishes, and it
        // ends the run without adding a layout line.
        if (current.Label == "FINAL")
        {
            _driver.Stop();
            WriteReport();
            _shutdown();
            return;
        }

        // Deferred until layout has run, otherwise the panel is still measured
        // at its previous (empty or collapsed) size.
        _overlay.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
            _report.Add(_overlay.DescribeLayout(current.Label)));
    }

    private void BeginIdleProbe()
    {
        // Refresh is called before TotalProcessorTime is read, so the starting figure is current
        // rather than taken from the Process object's cached snapshot.
        var process = Process.GetCurrentProcess();
        process.Refresh();
        var cpuBefore = process.TotalProcessorTime;
        var watch = Stopwatch.StartNew();

        var probeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        probeTimer.Tick += (_, _) =>
        {
            probeTimer.Stop();
            watch.Stop();
            process.Refresh();

            var cpuMs = (process.TotalProcessorTime - cpuBefore).TotalMilliseconds;
            var wall = watch.Elapsed.TotalMilliseconds;
            // Normalised against the machine's core count.
            var percentOfMachine = cpuMs / (wall * Environment.ProcessorCount) * 100.0;

            _report.Add(
                $"IDLE-CPU: {cpuMs:F0} ms CPU over {watch.Elapsed.TotalSeconds:F2}s " +
                $"({percentOfMachine:F2}% of one core, {Environment.ProcessorCount} cores) " +
                $"state={_state.Shape} atRest={_overlay.DescribeLayout("probe").Contains("atRest=True")}");

            _idleMeasuring = false;
            // Clearing the flag and queueing FINAL hands control back to Pump, whose timer kept
            // ticking throughout the probe.
            _steps.Enqueue(new TestStep("FINAL", TimeSpan.Zero, null));
        };
        probeTimer.Start();
    }

    private void PublishTrack()
    {
        _bus.Publish(new IslandEvent
        {
            Kind = IslandEventKind.MediaTrackChanged,
            Source = EventSource.Media,
            Priority = EventPriority.Passive,
            Title = "Self test track",
            Detail = "Artist · Album",
            Accent = "#C86BFF",
            Duration = TimeSpan.FromSeconds(60),
        });
    }

    private void ForceIdle()
    {
        _overlay.CollapsePanel();
        // Drive the state manager past every transient window at once.
        _state.Tick(TimeSpan.FromMinutes(5));
    }

    private void LogScreens()
    {
        _report.Add("=== SCREENS ===");
        // One line is written for each attached screen, including the scale that MonitorLayout
        // reports for it.
        foreach (var screen in Screen.AllScreens)
        {
            _report.Add(
                $"Screen {screen.DeviceName} bounds={screen.Bounds} " +
                $"work={screen.WorkingArea} primary={screen.Primary} " +
                $"scale={MonitorLayout.ScaleFor(screen):F2}");
        }
        _report.Add("=== STATES ===");
    }

    private void WriteReport()
    {
        var process = Process.GetCurrentProcess();
        process.Refresh();
        _report.Add("=== RESOURCES ===");
        // Byte counts are divided by 1048576, the number of bytes in a mebibyte.
        _report.Add($"WorkingSet={process.WorkingSet64 / 1048576.0:F1} MB");
        _report.Add($"PrivateMemory={process.PrivateMemorySize64 / 1048576.0:F1} MB");
        _report.Add($"TotalCpu={process.TotalProcessorTime.TotalMilliseconds:F0} ms " +
                    $"over {_total.Elapsed.TotalSeconds:F1} s");
        // Passing false reads the managed heap size without forcing a garbage collection first.
        _report.Add($"GC heap={GC.GetTotalMemory(false) / 1048576.0:F1} MB");

        // Every line goes to both the log and standard output, so the report can be read from
        // either one.
        foreach (var line in _report)
        {
            Log.Info("[SELFTEST] " + line);
            Console.WriteLine(line);
        }
    }
}
