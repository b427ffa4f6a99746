/*
 * Runs one countdown at a time and reports it on the event bus. Start sets up the CountdownTimer
 * and starts a 250 ms tick on the given dispatcher. On each tick, a TimerUpdated event is
 * published at most once per whole second of remaining time, and then CountdownTimer.Tick is asked
 * whether the countdown has ended. When it has, the tick stops and a TimerFinished alert is
 * published. _lastPublishedSecond is shared by both paths and goes back to -1 after a cancel or a
 * finish.
 */
using System;
using System.Windows.Threading;
using DynamicIsland.Core.Events;
using DynamicIsland.Core.Timers;

namespace DynamicIsland.App.Services;

/// <summary>
/// Timer hitung mundur. Dijadwalkan melalui <see cref="CountdownTimer"/>, sisa waktu
/// dikirim lewat event bus. Detak 250 ms dijalankan lewat dispatcher aplikasi.
/// </summary>
public sealed class TimerHost : IDisposable
{
    private readonly IEventBus _bus;
    private readonly DispatcherTimer _tick;
    private readonly CountdownTimer _timer = new();
    /// <summary>
    /// -1 marks that no second has been published for the current run.
    /// </summary>
    private int _lastPublishedSecond = -1;
    private bool _disposed;

    public TimerHost(IEventBus bus, Dispatcher dispatcher)
    {
        _bus = bus;
        // Four ticks per second keep the shown second within about a quarter second of its real
        // change.
        _tick = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        _tick.Tick += (_, _) => OnTick();
    }

    public bool IsRunning => _timer.IsRunning;
    public TimeSpan Remaining => _timer.Remaining;

    /// <summary>Mulai hitung mundur baru (menimpa yang sedang berjalan).</summary>
    public void Start(TimeSpan duration)
    {
        _timer.Start(duration);
        _tick.Start();
        // This start event carries no Duration, unlike the running updates.
        Publish(IslandEventKind.TimerUpdated, "Timer dimulai",
            CountdownTimer.Format(duration), "\uE823", "#5B8CFF");
    }

    public void Cancel()
    {
        // Nothing is shown when there was no countdown to cancel.
        if (!_timer.IsRunning) return;
        _timer.Cancel();
        _tick.Stop();
        // The last update stays on the island for the remaining time, so a short notice replaces it.
        Publish(IslandEventKind.TimerUpdated, "Timer dibatalkan", "", "\uE823", "#5B8CFF",
            duration: TimeSpan.FromSeconds(2));
        _lastPublishedSecond = -1;
    }

    private void OnTick()
    {
        if (_timer.IsRunning)
        {
            // Truncation groups ticks by whole second; at 90.6, 90.35 and 90.1 s left, only the
            // first tick publishes (90).
            var seconds = (int)_timer.Remaining.TotalSeconds;
            if (seconds != _lastPublishedSecond)
            {
                _lastPublishedSecond = seconds;
                var remaining = _timer.Remaining;
                // Duration is at least 2 s, so with 0.5 s left the update still stays visible for
                // 2 s.
                _bus.Publish(new IslandEvent
                {
                    Kind = IslandEventKind.TimerUpdated,
                    Source = EventSource.System,
                    Priority = EventPriority.Passive,
                    Title = $"Timer {CountdownTimer.Format(remaining)}",
                    Detail = "Berjalan · Ctrl+Alt+Shift+T untuk batalkan",
                    Glyph = "\uE823",
                    Accent = "#5B8CFF",
                    Duration = remaining > TimeSpan.FromSeconds(2) ? remaining : TimeSpan.FromSeconds(2),
                });
            }
        }

        // Tick is called on every tick, and a true result is taken as the end of the countdown.
        if (!_timer.Tick()) return;

        // Selesai: hentikan detak dan umumkan waktu habis.
        _tick.Stop();
        _lastPublishedSecond = -1;
        Publish(IslandEventKind.TimerFinished, "Waktu habis", "Timer selesai", "\uE823", "#F05B5B",
            EventPriority.SystemAlert, TimeSpan.FromSeconds(6));
    }

    /// <summary>
    /// Shared helper for start, cancel and finish events; the priority defaults to Passive and the
    /// Duration to null.
    /// </summary>
    private void Publish(IslandEventKind kind, string title, string detail, string glyph, string accent,
        EventPriority priority = EventPriority.Passive, TimeSpan? duration = null)
        => _bus.Publish(new IslandEvent
        {
            Kind = kind,
            Source = EventSource.System,
            Priority = priority,
            Title = title,
            Detail = detail,
            Glyph = glyph,
            Accent = accent,
            Duration = duration,
        });

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Dispose only stops the tick; a second call does nothing.
        _tick.Stop();
    }
}
