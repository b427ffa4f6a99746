using System.Runtime.InteropServices;
using DynamicIsland.App.Interop;
using static DynamicIsland.App.Interop.CoreAudio;
using DynamicIsland.Core.Providers;

namespace DynamicIsland.App.Services;

/// <summary>
/// Master-volume observer backed by the Core Audio endpoint pair
/// (<see cref="IMMDeviceEnumerator"/> + <see cref="IAudioEndpointVolume"/>).
///
/// All COM access happens on one dedicated STA thread owned by this provider;
/// other threads only queue work to it.
/// </summary>
public sealed class VolumeProvider : IDisposable
{
    /// <summary>
    /// Bounds how long the audio thread blocks on the work queue before it falls back to polling,
    /// so an outside volume change shows up within about half a second.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    // Current state and the last observed values are read by other threads while the
    // audio thread writes them. They are only ever updated under this lock.
    private readonly object _stateGate = new();
    /// <summary>
    /// Carries the work that other threads queue to the audio thread; the thread drains it in
    /// order, one item per loop pass.
    /// </summary>
    private readonly System.Collections.Concurrent.BlockingCollection<Action> _work = new();
    /// <summary>
    /// Starts at -1, outside the 0–100 range, so the first real reading always counts as a change.
    /// </summary>
    private int _lastPercent = -1;
    private bool _lastMuted;

    private Thread? _thread;
    private IMMDeviceEnumerator? _enumerator;
    private IMMDevice? _device;
    private IAudioEndpointVolume? _endpoint;
    private volatile bool _disposed;

    /// <summary>
    /// Fires after an observed change, raised on the audio thread. The subscriber is
    /// responsible for marshalling to its own dispatcher — this class is UI-agnostic.
    /// </summary>
    public event EventHandler<LevelSnapshot>? Changed;

    /// <summary>
    /// Fires on the audio thread once this provider's own mute toggle has been applied, which
    /// <see cref="Changed"/> does not report.
    /// </summary>
    public event EventHandler? MuteToggled;

    /// <summary>The last known state.</summary>
    public LevelSnapshot Current { get; private set; } = LevelSnapshot.Unknown;

    /// <summary>
    /// Spins up the audio thread and completes endpoint setup there.
    ///
    /// Initialization waits briefly for the result, bounded so a wedged COM call
    /// cannot hang startup. Returns whether a volume endpoint is available.
    /// </summary>
    public bool Initialize()
    {
        if (_disposed)
            return false;

        _thread = new Thread(() =>
        {
            // When endpoint setup fails the thread exits at once, and Initialize sees a dead
            // thread and returns false.
            if (!InitializeEndpoint())
                return;

            while (!_disposed)
            {
                Action? work;
                bool taken;
                try
                {
                    // A timeout is not an error: taken is false, and that pass runs a poll
                    // instead.
                    taken = _work.TryTake(out work, PollInterval);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                // Checked again after the wait, because Dispose may have run while the thread was
                // blocked in TryTake.
                if (_disposed)
                    break;

                try
                {
                    if (taken && work is not null)
                        work();
                    else
                        RefreshCore(raiseEvent: true);
                }
                catch (COMException)
                {
                    // An endpoint can vanish between polls (default device switch,
                    // unplug). Dropping one sample is benign; the next poll retries.
                }
            }

            // Runs on the audio thread, so the COM references are dropped on the same apartment
            // that created them.
            Cleanup();
        })
        {
            // A background thread so that a wedged COM call cannot keep the process alive at exit.
            IsBackground = true,
            Name = "DynamicIsland.CoreAudio",
        };
        // The COM objects are created and used only on this thread, so it must be STA before
        // Start.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();

        // Waits at most 100 × 10 ms, about one second, for the first reading to arrive.
        for (var i = 0; i < 100 && !_disposed; i++)
        {
            if (Current.IsAvailable)
                return true;
            if (_thread is null || !_thread.IsAlive)
                return false;
            Thread.Sleep(10);
        }

        return Current.IsAvailable;
    }

    private bool InitializeEndpoint()
    {
        try
        {
            var clsid = CoreAudio.CLSID_MMDeviceEnumerator;
            var iid = CoreAudio.IID_IMMDeviceEnumerator;
            var hr = CoreAudio.CoCreateInstance(
                ref clsid, nint.Zero, CoreAudio.CLSCTX_ALL, ref iid, out var punk);
            if (hr != NativeMethods.S_OK || punk == nint.Zero)
                return false;

            // The runtime wrapper takes its own reference, so the raw one from CoCreateInstance is
            // released here.
            _enumerator = (IMMDeviceEnumerator)Marshal.GetObjectForIUnknown(punk);
            Marshal.Release(punk);

            if (_enumerator.GetDefaultAudioEndpoint(CoreAudio.eRender, CoreAudio.eConsole, out var device) != NativeMethods.S_OK)
                return false;
            _device = device;

            var volumeIid = CoreAudio.IID_IAudioEndpointVolume;
            if (device.Activate(ref volumeIid, CoreAudio.CLSCTX_ALL, nint.Zero, out var intf) != NativeMethods.S_OK || intf == nint.Zero)
                return false;

            _endpoint = (IAudioEndpointVolume)Marshal.GetObjectForIUnknown(intf);
            Marshal.Release(intf);

            // Seeds Current and the last values without raising Changed, so subscribers do not see
            // a spurious first change.
            RefreshCore(raiseEvent: false);
            return true;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or EntryPointNotFoundException)
        {
            // No usable audio endpoint on this machine.
            return false;
        }
    }

    public void Refresh()
    {
        if (!_disposed)
            Queue(() => RefreshCore(raiseEvent: true));
    }

    private void RefreshCore(bool raiseEvent)
    {
        if (_endpoint is null)
            return;

        try
        {
            if (_endpoint.GetMasterVolumeLevelScalar(out var scalar) != NativeMethods.S_OK)
                return;
            if (_endpoint.GetMute(out var muted) != NativeMethods.S_OK)
                return;

            // Clamped before scaling: for example 0.456 becomes 45.6, which rounds to 46.
            var percent = (int)Math.Round(Math.Clamp(scalar, 0f, 1f) * 100f);
            var snapshot = new LevelSnapshot { IsAvailable = true, Percent = percent, IsMuted = muted, DeviceName = "Speaker" };

            // The event is only raised on a real change.
            lock (_stateGate)
            {
                Current = snapshot;
                // Computed under the lock, so a SetPercent or ToggleMute that updates the last
                // values cannot race this comparison.
                var changed = percent != _lastPercent || muted != _lastMuted;
                _lastPercent = percent;
                _lastMuted = muted;
                if (!raiseEvent || !changed)
                    return;
            }

            // Raised outside the lock, so a handler that reads Current cannot deadlock on it.
            Changed?.Invoke(this, snapshot);
        }
        catch (COMException)
        {
            // Transient device hiccup (sleep/resume, headset unplug). Drop this
            // sample; the next poll observes the real state.
        }
    }

    public void SetPercent(int percent)
    {
        if (_disposed)
            return;
        // Clamped on the caller's thread; the queued closure captures only the clamped value.
        var value = Math.Clamp(percent, 0, 100);
        Queue(() =>
        {
            if (_endpoint is null)
                return;
            var context = Guid.Empty;
            _endpoint.SetMasterVolumeLevelScalar(value / 100f, ref context);
            lock (_stateGate)
            {
                Current = Current with { IsAvailable = true, Percent = value };
                // Updating _lastPercent stops the next poll from reporting the user's own change
                // as an outside change.
                _lastPercent = value;
            }
        });
    }

    public void ToggleMute()
    {
        if (_disposed)
            return;
        Queue(() =>
        {
            if (_endpoint is null)
                return;
            var context = Guid.Empty;
            if (_endpoint.GetMute(out var muted) != NativeMethods.S_OK)
                return;
            // Reads the device's mute state at run time rather than using Current, so a stale
            // snapshot cannot invert the toggle.
            var next = !muted;
            if (_endpoint.SetMute(next, ref context) != NativeMethods.S_OK)
                return;
            lock (_stateGate)
            {
                Current = Current with { IsAvailable = true, IsMuted = next };
                // Updating _lastMuted stops the next poll from reporting the toggle as an outside
                // change.
                _lastMuted = next;
            }
            MuteToggled?.Invoke(this, EventArgs.Empty);
        });
    }

    private void Queue(Action work)
    {
        try
        {
            // Once adding is completed, new work is dropped silently; Add can still throw if
            // Dispose completes adding in between, which is caught below.
            if (!_work.IsAddingCompleted)
                _work.Add(work);
        }
        catch (InvalidOperationException)
        {
            // Disposed underneath us; nothing left to control.
        }
    }

    private void Cleanup()
    {
        _endpoint = null;
        _device = null;
        _enumerator = null;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        try
        {
            // Wakes the audio thread's TryTake so the loop can see _disposed and leave.
            _work.CompleteAdding();
        }
        catch (ObjectDisposedException)
        {
        }

        // The queue is disposed only after the thread has ended, or when no thread was ever
        // started; if the join times out, the queue is left alone because the thread may still
        // touch it.
        if (_thread?.Join(TimeSpan.FromSeconds(2)) ?? true)
        {
            try
            {
                _work.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
