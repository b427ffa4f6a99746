/*
 * Checks how the island reacts when the real cursor comes near it, in click-through and tuck
 * modes, then restores the cursor and shuts the app down. Start sets click-through mode with a
 * 34-unit zone, remembers the cursor and starts a timer. Each Tick re-reads the island's pixel box
 * and moves through numbered phases: place the cursor inside the zone, wait, check the
 * click-through and tuck results, move the cursor far away, wait, then check that the effects are
 * undone and that the panel did not expand. Results are collected as PASS or FAIL strings and
 * printed at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using DynamicIsland.App.Services;
using DynamicIsland.App.Views;
using DynamicIsland.Core.Settings;
using DynamicIsland.Core.State;

namespace DynamicIsland.App;

/// <summary>
/// Automatic check of the obstruction rule.
/// Drives the real Win32 cursor near the island and verifies that presence
/// passes clicks through — and that it never opens the island on its own.
/// Restores the cursor and exits when done.
/// </summary>
internal sealed class ObstructionCheckRunner
{
    private readonly OverlayWindow _overlay;
    private readonly Action _shutdown;
    private readonly List<string> _results = [];
    /// <summary>
    /// Ticks every 220 ms, so each idle phase gives the window 220 ms to react after the cursor
    /// moves.
    /// </summary>
    private readonly DispatcherTimer _step;
    /// <summary>
    /// Phases 0, 2 and 4 do work, while 1 and 3 fall through to the default branch, which only
    /// advances the phase.
    /// </summary>
    private int _phase;
    /// <summary>
    /// Saved before the first move so that phase 4 can put the user's cursor back where it was.
    /// </summary>
    private System.Drawing.Point _originalCursor;

    public ObstructionCheckRunner(OverlayWindow overlay, Action shutdown)
    {
        _overlay = overlay;
        _shutdown = shutdown;
        _step = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromMilliseconds(220),
        };
        _step.Tick += (_, _) => Tick();
    }

    public void Start()
    {
        _overlay.HoverEnabled = false;
        _overlay.GazeTrackingEnabled = false;
        _overlay.ObstructionMode = IslandObstructionMode.ClickThrough;
        _overlay.ObstructionZoneDip = 34;
        // Uses the Windows Forms cursor, which reads and sets the real screen position in pixels.
        _originalCursor = System.Windows.Forms.Cursor.Position;
        _step.Start();
    }

    private void Tick()
    {
        (double left, double top, double width, double height) = _overlay.IslandBoxPixelsForVerification;
        int centerX = (int)(left + width / 2);
        // Eight pixels below the island's top edge; phase 0 adds 6 more, placing the cursor 14
        // pixels below the top.
        int insideY = (int)top + 8;

        switch (_phase)
        {
            case 0:
                // Place the cursor beside the island, near its top edge,
                // inside the obstruction zone.
                int farX = (int)(left - 120);
                System.Windows.Forms.Cursor.Position = new System.Drawing.Point(
                    Math.Max(0, farX), Math.Max(0, insideY + 6));
                _phase = 1;
                break;

            case 2:
                // Forces an obstruction update at once, so the results read below match the
                // current cursor position.
                _overlay.PumpObstructionForVerification();
                System.Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                    $"[OBSTRUCT] diag kursor=({System.Windows.Forms.Cursor.Position.X},{System.Windows.Forms.Cursor.Position.Y}) " +
                    $"island=L{left:F0},T{top:F0},W{width:F0},H{height:F0} " +
                    $"active={_overlay.ObstructionActiveForVerification} " +
                    $"{_overlay.DescribeObstructionForVerification()}"));
                _results.Add(_overlay.ObstructionActiveForVerification
                    ? "kursor-di-zona=PASS" : "kursor-di-zona=FAIL");
                _results.Add(_overlay.IsClickThroughForVerification
                    ? "klik-ditembuskan=PASS" : "klik-ditembuskan=FAIL");

                // Tuck-away mode must slide the island aside and keep it clickable.
                _overlay.ObstructionMode = IslandObstructionMode.Tuck;
                _overlay.PumpObstructionForVerification();
                // The offset must be below -10, that is, moved more than 10 units in the negative
                // direction; on failure the measured value is added to the entry.
                _results.Add(_overlay.TuckOffsetForVerification < -10
                    ? "tuck-bergeser=PASS" : $"tuck-bergeser=FAIL({_overlay.TuckOffsetForVerification:F1})");
                _results.Add(!_overlay.IsClickThroughForVerification
                    ? "tuck-tidak-tembus=PASS" : "tuck-tidak-tembus=FAIL");
                _overlay.ObstructionMode = IslandObstructionMode.ClickThrough;

                // Move far away.
                System.Windows.Forms.Cursor.Position = new System.Drawing.Point(
                    Math.Max(0, centerX), Math.Min(900, (int)(top + height + 300)));
                _phase = 3;
                break;

            case 4:
                _overlay.PumpObstructionForVerification();
                _results.Add(!_overlay.ObstructionActiveForVerification
                    ? "kursor-di-luar-zona=PASS" : "kursor-di-luar-zona=FAIL");
                _results.Add(!_overlay.IsClickThroughForVerification
                    ? "klik-normal-lagi=PASS" : "klik-normal-lagi=FAIL");
                // Presence alone must not expand the island, so any shape other than Expanded
                // passes.
                _results.Add(_overlay.ShapeForVerification != IslandShape.Expanded
                    ? "panel-tidak-terbuka-sendiri=PASS" : "panel-tidak-terbuka-sendiri=FAIL");

                // The cursor is restored before shutdown, so the run leaves the real pointer where
                // it found it.
                System.Windows.Forms.Cursor.Position = _originalCursor;
                _step.Stop();
                // Contains is used instead of EndsWith because a failed tuck entry has the
                // measured offset added after FAIL.
                int failures = _results.Count(result => result.Contains("=FAIL", StringComparison.Ordinal));
                System.Console.WriteLine("[OBSTRUCT] " + string.Join(' ', _results));
                System.Console.WriteLine(
                    $"[OBSTRUCT] selesai lulus={_results.Count - failures} gagal={failures}");
                _shutdown();
                break;

            default:
                _phase++;
                break;
        }
    }
}
