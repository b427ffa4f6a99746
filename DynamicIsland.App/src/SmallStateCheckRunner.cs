/*
 * Walks the overlay through a fixed sequence of compact layouts for verification and logs each
 * step's layout description. Start turns off hover and gaze tracking, queues six labelled steps
 * and starts a 100 ms timer. On each tick, Pump either waits out the current hold, runs the next
 * step, or, once the queue is empty, stops the timer and calls the shutdown callback.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Threading;
using DynamicIsland.App.Views;
using DynamicIsland.Core.State;
using AppLog = DynamicIsland.App.Services.Log;

namespace DynamicIsland.App;

/// <summary>
/// Skenario verifikasi layout ringkas: pet idle, jam idle, alert
/// pill, pet + indikator baterai rendah, dan panel pengaturan lengkap.
/// Drive satu skenario setiap beberapa detik lalu menyampaikan trace tiap langkah
/// ke log. Tidak pernah mengirim input klik — mode ini read-only terhadap
/// preferensi pengguna.
/// </summary>
internal sealed class SmallStateCheckRunner
{
    private readonly OverlayWindow _overlay;
    private readonly Action _shutdown;
    private readonly DispatcherTimer _driver;
    /// <summary>
    /// Steps run in the order they were queued, and each is dequeued once, so a step that fails is
    /// not retried.
    /// </summary>
    private readonly Queue<(string Label, Action Step)> _steps = new();
    private DateTimeOffset _holdUntil;
    /// <summary>
    /// Null only until the first step is dequeued, which lets the first tick run a step without
    /// waiting on the hold time's default value.
    /// </summary>
    private string? _active;

    public SmallStateCheckRunner(OverlayWindow overlay, Action shutdown)
    {
        _overlay = overlay;
        _shutdown = shutdown;
        _driver = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(100),
        };
        _driver.Tick += (_, _) => Pump();
    }

    public void Start()
    {
        _overlay.HoverEnabled = false;
        _overlay.GazeTrackingEnabled = false;

        _steps.Enqueue(("idle-pet", () => _overlay.ShowPetForVerification()));
        _steps.Enqueue(("idle-clock", () => _overlay.ShowClockForVerification()));
        _steps.Enqueue(("alert", () => _overlay.ShowAlert(
            "AirBuds Pro",
            "Connected · 70%",
            Color.FromRgb(51, 224, 122),
            autoHide: false)));
        _steps.Enqueue(("pet-lowbattery", () =>
        {
            _overlay.ShowPetForVerification();
            _overlay.ShowLowBatteryIconForVerification(true);
        }));
        _steps.Enqueue(("pet-clean", () => _overlay.ShowLowBatteryIconForVerification(false)));
        _steps.Enqueue(("settings-full", () => _overlay.ShowAllSettings()));

        _driver.Start();
    }

    private void Pump()
    {
        if (_steps.Count == 0)
        {
            _driver.Stop();
            Console.WriteLine("[SMALL] selesai");
            _shutdown();
            return;
        }

        if (_active is not null && DateTimeOffset.UtcNow < _holdUntil)
        {
            return;
        }

        var (label, step) = _steps.Dequeue();
        _active = label;
        // The hold is set before the step runs, so a step that throws still makes the next one
        // wait 2.6 s. With 100 ms ticks, steps start roughly 2.6 to 2.7 s apart.
        _holdUntil = DateTimeOffset.UtcNow.AddSeconds(2.6);
        try
        {
            step();
        }
        catch (Exception ex)
        {
            // A failed step is logged and skipped without the console line or layout trace, and
            // the runner moves on after the hold.
            AppLog.Error($"[SMALL] gagal {label}", ex);
            return;
        }

        Console.WriteLine($"[SMALL] {label}");
        AppLog.Info($"[SMALL] {label} :: {_overlay.DescribeLayout(label)}");
    }
}
