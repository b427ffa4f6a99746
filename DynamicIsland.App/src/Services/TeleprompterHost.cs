/*
 * Drives a TeleprompterPlayer with a DispatcherTimer that fires about every 16 ms at Render
 * priority. Each tick measures the real elapsed time with a Stopwatch and passes it to the player
 * in seconds. Every public method that changes the script, settings, layout or transport updates
 * the player first and then raises Changed, so one handler can redraw from the host's properties.
 * Play starts the timer, while Pause, Stop and SetScript stop it. The timer stays in step with the
 * player state.
 */
using System;
using System.Diagnostics;
using System.Windows.Threading;
using DynamicIsland.Core.Teleprompter;

namespace DynamicIsland.App.Services;

/// <summary>
/// Host teleprompter. Memegang <see cref="TeleprompterPlayer"/>, menjalankan detak
/// ~60 fps, dan memberi tahu perubahan lewat <see cref="Changed"/>.
/// </summary>
public sealed class TeleprompterHost : IDisposable
{
    private readonly DispatcherTimer _timer;
    private readonly TeleprompterPlayer _player;
    /// <summary>
    /// Deltas come from this clock rather than from the 16 ms interval, because ticks can arrive
    /// late; a tick 33 ms after the last one advances the player by 0.033 s.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Reset in StartTimer, so time spent paused or stopped is never counted; after a 10 s pause
    /// the first delta is about 16 ms, not 10 s.
    /// </summary>
    private TimeSpan _lastTick;
    private bool _disposed;

    /// <summary>
    /// Starts empty, so HasScript is false and Play does nothing until SetScript supplies text.
    /// </summary>
    private string _script = string.Empty;

    public TeleprompterHost(TeleprompterSettings settings)
    {
        _player = new TeleprompterPlayer(settings);
        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16), // ~60 fps
        };
        _timer.Tick += (_, _) => Step();
    }

    public event EventHandler? Changed;

    public TeleprompterPlayer Player => _player;
    public string Script => _script;
    public bool HasScript => !TeleprompterScript.IsEmpty(_script);
    public TeleprompterState State => _player.State;
    public bool IsActive => _player.State is TeleprompterState.Running or TeleprompterState.CountingDown;
    public int WordCount => TeleprompterScript.CountWords(_script);
    public TimeSpan EstimatedDuration => TeleprompterScript.EstimateDuration(_script, _player.Settings);

    // ---- Naskah -----------------------------------------------------------------

    /// <summary>Ganti naskah dan siapkan ulang pemutar.</summary>
    public void SetScript(string text)
    {
        // The word count is taken from the normalized text, which is the same text the properties
        // report.
        _script = TeleprompterScript.Normalize(text);
        _player.SetWordCount(TeleprompterScript.CountWords(_script));
        // Reset returns the player to the start before the timer is stopped, so no tick runs
        // against the old position with the new script.
        _player.Reset();
        StopTimer();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ApplySettings(TeleprompterSettings settings)
    {
        _player.ApplySettings(settings);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Tinggi konten dan viewport aktual dipasang dari overlay.</summary>
    public void SetLayout(double contentHeight, double viewportHeight)
    {
        _player.SetLayout(contentHeight, viewportHeight);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // ---- Transport --------------------------------------------------------------

    public void Play()
    {
        // With no script this returns without raising Changed.
        if (!HasScript) return;
        // Only a paused player resumes from its position; any other state calls Start.
        if (_player.State == TeleprompterState.Paused) _player.Resume();
        else _player.Start();
        StartTimer();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Pause()
    {
        _player.Pause();
        StopTimer();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void TogglePlayPause()
    {
        // IsActive also covers CountingDown, so toggling during the countdown pauses it.
        if (IsActive) Pause();
        else Play();
    }

    /// <summary>Berhenti total: kembali ke awal naskah.</summary>
    public void Stop()
    {
        _player.Reset();
        StopTimer();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Scroll manual (roda tetikus). Tidak mengubah state transport.</summary>
    public void ScrollBy(double deltaDip)
    {
        // Changed is raised only when the player reports that the scroll actually moved.
        if (_player.ScrollBy(deltaDip)) Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool Finished => _player.IsFinished;

    // ---- Timer ------------------------------------------------------------------

    private void StartTimer()
    {
        _lastTick = _clock.Elapsed;
        _timer.Start();
    }

    private void StopTimer() => _timer.Stop();

    private void Step()
    {
        var now = _clock.Elapsed;
        var delta = (now - _lastTick).TotalSeconds;
        _lastTick = now;
        // Skips ticks with no elapsed time, so the player never receives a zero or negative delta.
        if (delta <= 0) return;

        var changed = _player.Tick(delta);
        // When the player stops itself at the end, the timer stops too, and Changed fires even
        // though Tick reported no change.
        if (_player.State == TeleprompterState.Idle)
        {
            // Pemutar berhenti sendiri: hentikan detak.
            StopTimer();
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // Dispose only stops the timer; a second call does nothing.
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
    }
}
