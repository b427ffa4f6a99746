/*
 * Drives the overlay through an expand, a collapse and a page change on a 16 ms timer, and prints
 * a summary of each transition. Tick advances a phase counter by nominal time, and each phase
 * triggers the next overlay action after a fixed wait. Phases 1, 2, 4 and 5 add one transition
 * sample per tick to a shared list. Report turns that list into jump, reversal and content-leak
 * figures and clears it, and ReportFrameStats summarises the overlay's own frame trace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Threading;
using DynamicIsland.App.Views;
using DynamicIsland.Core.Animation;
using CoreIslandPage = DynamicIsland.Core.State.IslandPage;

namespace DynamicIsland.App;

/// <summary>
/// Pembakuan audit transisi: sample (height, marginLeft, opacity) tiap ~16 ms
/// sepanjang transisi kecil→besar, besar→kecil, dan transisi menu. Sample
/// dikumpulkan di sini (read-only) lalu diringkas ke konsol.
/// Bersifat verifikasi dev; tidak aktif pada siklus hidup normal.
/// </summary>
internal sealed class TransitionTraceRunner
{
    private readonly OverlayWindow _overlay;
    private readonly Action _shutdown;
    private readonly DispatcherTimer _sampler;
    private readonly List<TransitionSample> _samples = new();
    private int _phase;                  // 0 awal, 1 ekspansi, 2 kolaps,
                                          // 3 buka ulang, 4 halaman awal menu, 5 uji-menu
    private double _phaseElapsed;
    private bool _traceMenuSwap;

    public TransitionTraceRunner(OverlayWindow overlay, Action shutdown)
    {
        _overlay = overlay;
        _shutdown = shutdown;
        _sampler = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(16),
        };
        _sampler.Tick += (_, _) => Tick();
    }

    public void Start()
    {
        _overlay.HoverEnabled = false;
        _overlay.GazeTrackingEnabled = false;
        // Pastikan transisi pertama (kecil→besar) benar-benar naik dari posisi kecil.
        _overlay.CollapseForVerification();
        _sampler.Start();
    }

    private void Tick()
    {
        _phaseElapsed += _sampler.Interval.TotalMilliseconds;

        switch (_phase)
        {
            // Ticks that change the phase return before sampling, so the tick that triggers an
            // overlay action adds no sample.
            case 0 when _phaseElapsed >= 400:
                // Kecil→besar: frame trace di-reset lalu panel dibuka.
                _overlay.ResetFrameTrace();
                _overlay.ExpandPanelForTrace();
                _phase = 1; _phaseElapsed = 0;
                return;
            // The expansion is reported here. The sampler is stopped and restarted around the
            // collapse so that the collapse is measured from a cleared sample list and a reset
            // frame trace.
            case 1 when _phaseElapsed >= 1500:
                Report("kecil->besar");
                ReportFrameStats("kecil->besar");
                _sampler.Stop();
                _overlay.ResetFrameTrace();
                _samples.Clear();
                _overlay.CollapseForVerification();
                _phase = 2; _phaseElapsed = 0;
                _sampler.Start();
                return;
            // Only the sample summary is printed for the collapse; frame stats are reported for
            // the expansion alone.
            case 2 when _phaseElapsed >= 1200:
                Report("besar->kecil");
                // Buka lagi untuk uji menu antar halaman.
                _overlay.ExpandPanelForTrace();
                _phase = 3; _phaseElapsed = 0;
                return;
            // Phase 3 records no samples, so the reopening transition is not measured.
            case 3 when _phaseElapsed >= 1400:
                // Dari posisi besar, pilih halaman berbeda.
                _overlay.SelectPageForTrace(CoreIslandPage.Devices);
                _phase = 4; _phaseElapsed = 0;
                _traceMenuSwap = true;
                return;
            case 4 when _phaseElapsed >= 900:
                // Mulai rekam sampel menu, LALU baru ganti halaman — supaya penurunan
                // tinggi (di setengah transisi) tidak ikut masuk sampel.
                _samples.Clear();
                _overlay.ResetFrameTrace();
                _overlay.SelectPageForTrace(CoreIslandPage.Generic);
                _phase = 5; _phaseElapsed = 0;
                return;
            // The menu report covers only samples taken after the switch to the generic page,
            // because phase 4's samples were cleared when that switch started.
            case 5 when _phaseElapsed >= 1500:
                Report("menu tinggi->pendek");
                Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                    $"[TRACE] menu-frame: frames={_overlay.FrameTrace.Count} " +
                    $"frameJumpMax={_overlay.MaxFrameJump():F1}"));
                if (Environment.GetEnvironmentVariable("LOKA_TRACE") == "1")
                {
                    DumpFrames();
                }
                _overlay.CollapseForVerification();
                _shutdown();
                return;
        }

        // A case whose wait has not elapsed falls out of the switch, so in the sampling phases
        // this line runs on every waiting tick.
        if (_phase is 1 or 2 or 4 or 5)
        {
            _samples.Add(_overlay.CaptureTransitionSample());
        }

        _ = _traceMenuSwap;
    }

    /// <summary>
    /// Statistik frame: delta waktu antar frame dan lompatan ukuran per frame.
    /// </summary>
    private void ReportFrameStats(string label)
    {
        IReadOnlyList<(double Height, double Dt)> frames = _overlay.FrameTrace;
        // Fewer than five frames gives only a count line, with no statistics.
        if (frames.Count < 5)
        {
            Console.WriteLine($"[TRACE] {label} frame: sampel kurang ({frames.Count})");
            return;
        }

        double total = 0, worstDt = 0;
        int over20 = 0;
        for (int i = 0; i < frames.Count; i++)
        {
            double dt = frames[i].Dt;
            total += dt;
            // The first frame's delta counts toward the average but not toward the worst delta or
            // the over-20 ms count. Deltas are in seconds, so 0.020 is 20 ms, and an average of
            // 0.0167 s prints as 16.7 ms and 60 fps.
            if (i > 0)
            {
                worstDt = Math.Max(worstDt, dt);
                if (dt > 0.020)
                {
                    over20++;
                }
            }
        }

        double avgDt = total / frames.Count;
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"[TRACE] {label} frame: n={frames.Count} avgDt={avgDt * 1000:F1}ms " +
            $"fps={(avgDt > 0 ? 1.0 / avgDt : 0):F0} maxDt={worstDt * 1000:F1}ms " +
            $"frames>20ms={over20} jumpMax={_overlay.MaxFrameJump():F1}"));
        if (Environment.GetEnvironmentVariable("LOKA_TRACE") == "1")
        {
            DumpFrames();
        }
    }

    private void DumpFrames()
    {
        foreach ((double height, double dt) in _overlay.FrameTrace)
        {
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"[TRACE]   frame h={height:F1} dt={dt * 1000:F1}ms"));
        }
    }

    private void Report(string label)
    {
        // Below five samples, the list is cleared without statistics, so the next phase starts
        // empty either way.
        if (_samples.Count < 5)
        {
            Console.WriteLine($"[TRACE] {label}: sampel kurang ({_samples.Count})");
            _samples.Clear();
            return;
        }

        double heightJumpMax = 0;
        double marginRevMax = 0;
        int revCount = 0, prevSign = 0;
        double contentJumpMax = 0;
        int contentLeak = 0;

        for (int i = 1; i < _samples.Count; i++)
        {
            var previous = _samples[i - 1];
            var current = _samples[i];

            heightJumpMax = Math.Max(heightJumpMax, Math.Abs(current.Height - previous.Height));
            double marginDelta = current.MarginLeft - previous.MarginLeft;
            // Margin moves of 0.3 or less are ignored and leave the last direction unchanged; a
            // larger move against that direction counts as a reversal. For deltas +2, +1.5 and
            // -0.8 this gives one reversal, with marginReversalMax 0.8.
            if (Math.Abs(marginDelta) > 0.3)
            {
                if (prevSign != 0 && Math.Sign(marginDelta) != prevSign)
                {
                    revCount++;
                    marginRevMax = Math.Max(marginRevMax, Math.Abs(marginDelta));
                }
                prevSign = Math.Sign(marginDelta);
            }

            contentJumpMax = Math.Max(contentJumpMax, Math.Abs(current.ContentOpacity - previous.ContentOpacity));

            // Konten mulai tampak padahal bubble masih kecil = pop.
            if (current.ContentOpacity > 0.08 && current.Height < IslandMorph.ContentReadinessMinHeight(current.TargetHeight))
            {
                // A sample counts as a leak when content opacity is above 0.08 while the height is
                // still below the readiness height IslandMorph gives for its target height. The
                // first sample is not checked.
                contentLeak++;
            }
        }

        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"[TRACE] {label}: frames={_samples.Count} " +
            $"heightJumpMax={heightJumpMax:F1} arahBerbalik={revCount} " +
            $"marginReversalMax={marginRevMax:F1} " +
            $"contentJumpMax={contentJumpMax:F2} kontenBocor={contentLeak}"));

        // Setting the LOKA_TRACE environment variable to 1 adds one line per raw sample after the
        // summary.
        if (Environment.GetEnvironmentVariable("LOKA_TRACE") == "1")
        {
            foreach (var sample in _samples)
            {
                Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                    $"[TRACE]   h={sample.Height:F1} m={sample.MarginLeft:F1} o={sample.ContentOpacity:F2}"));
            }
        }

        _samples.Clear();
    }
}
