using System.Management;
using System.Runtime.InteropServices;
using DynamicIsland.Core.Providers;

namespace DynamicIsland.App.Services;

/// <summary>
/// Kecerahan layar bawaan lewat WMI (root\WMI: WmiMonitorBrightness untuk membaca,
/// WmiMonitorBrightnessMethods untuk menyetel, WmiMonitorBrightnessEvent untuk perubahan dari
/// luar). Monitor eksternal tanpa dukungan WMI membuat kecerahan tidak tersedia.
/// </summary>
public sealed class BrightnessProvider : IDisposable
{
    private const string Scope = @"root\WMI";

    /// <summary>Events this soon after our own write are echoes of it, not outside changes.</summary>
    private const long OwnWriteEchoMs = 1500;

    private ManagementEventWatcher? _watcher;
    private LevelSnapshot _current = LevelSnapshot.Unknown;
    private long _lastOwnWrite = long.MinValue / 2;
    private int _pending = -1;
    private int _writing;
    private volatile bool _disposed;

    /// <summary>Raised on a WMI thread after a brightness change made outside this app.</summary>
    public event EventHandler<LevelSnapshot>? Changed;

    public LevelSnapshot Current => Volatile.Read(ref _current);

    /// <summary>Reads the level and starts watching for changes. Blocks on WMI: call it off the UI thread.</summary>
    public bool Initialize()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(Scope, "SELECT CurrentBrightness FROM WmiMonitorBrightness WHERE Active=TRUE");
            using var results = searcher.Get();
            foreach (ManagementObject monitor in results)
            {
                using (monitor)
                {
                    Store(Convert.ToInt32(monitor["CurrentBrightness"]));
                    break;
                }
            }
            if (!Current.IsAvailable)
                return false;

            _watcher = new ManagementEventWatcher(new ManagementScope(Scope), new EventQuery("SELECT * FROM WmiMonitorBrightnessEvent"));
            _watcher.EventArrived += OnEventArrived;
            _watcher.Start();
            return true;
        }
        catch (Exception ex) when (ex is ManagementException or COMException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            // Desktop monitors usually have no WMI brightness class at all.
            Log.Warn($"Kecerahan WMI tidak tersedia: {ex.Message}");
            return Current.IsAvailable;
        }
    }

    /// <summary>Sets the level on a worker; a burst of calls writes only the latest value.</summary>
    public void SetPercent(int percent)
    {
        if (_disposed || !Current.IsAvailable)
            return;
        var value = Math.Clamp(percent, 0, 100);
        Store(value);
        Interlocked.Exchange(ref _lastOwnWrite, Environment.TickCount64);
        Interlocked.Exchange(ref _pending, value);
        if (Interlocked.Exchange(ref _writing, 1) == 0)
            _ = Task.Run(WriteLoop);
    }

    private void WriteLoop()
    {
        while (true)
        {
            int value;
            while ((value = Interlocked.Exchange(ref _pending, -1)) >= 0)
                Write(value);
            Volatile.Write(ref _writing, 0);
            // A value queued after the inner loop ended but before the flag was cleared is picked up here.
            if (Volatile.Read(ref _pending) < 0 || Interlocked.Exchange(ref _writing, 1) == 1)
                return;
        }
    }

    private static void Write(int value)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(Scope, "SELECT * FROM WmiMonitorBrightnessMethods WHERE Active=TRUE");
            using var results = searcher.Get();
            foreach (ManagementObject methods in results)
            {
                using (methods)
                {
                    // Arguments: timeout in seconds (1), then the brightness 0-100.
                    methods.InvokeMethod("WmiSetBrightness", new object[] { 1u, (byte)value });
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            Log.Warn($"Kecerahan tidak bisa disetel: {ex.Message}");
        }
    }

    private void OnEventArrived(object sender, EventArrivedEventArgs e)
    {
        if (_disposed)
            return;
        var value = Convert.ToInt32(e.NewEvent["Brightness"]);
        var previous = Current.Percent;
        var snapshot = Store(value);
        var echo = Environment.TickCount64 - Interlocked.Read(ref _lastOwnWrite) < OwnWriteEchoMs;
        if (!echo && value != previous)
            Changed?.Invoke(this, snapshot);
    }

    private LevelSnapshot Store(int percent)
    {
        var snapshot = new LevelSnapshot { IsAvailable = true, Percent = Math.Clamp(percent, 0, 100), DeviceName = "Layar" };
        Volatile.Write(ref _current, snapshot);
        return snapshot;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_watcher is null)
            return;
        _watcher.EventArrived -= OnEventArrived;
        try
        {
            _watcher.Stop();
        }
        catch (Exception ex) when (ex is ManagementException or COMException)
        {
        }
        _watcher.Dispose();
        _watcher = null;
    }
}
