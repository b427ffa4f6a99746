using System.Windows;
using System.Windows.Interop;
using DynamicIsland.App.Interop;
using DynamicIsland.Core.Providers;

namespace DynamicIsland.App.Services;

/// <summary>
/// Keadaan baterai sistem dari GetSystemPowerStatus, diterjemahkan lewat
/// <see cref="BatteryStatusParser"/>. Bila notifikasi daya bisa didaftarkan pada jendela
/// pemilik, pembaruan datang sendiri (<see cref="IsEventDriven"/>); bila tidak, pemanggil
/// membaca ulang lewat <see cref="Poll"/>.
/// </summary>
public sealed class BatteryProvider : IDisposable
{
    private const int WM_POWERBROADCAST = 0x0218;
    private const int PBT_APMPOWERSTATUSCHANGE = 0x000A;
    private const int PBT_POWERSETTINGCHANGE = 0x8013;
    private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;

    // GUID_BATTERY_PERCENTAGE_REMAINING and GUID_ACDC_POWER_SOURCE from WinNT.h.
    private static readonly Guid BatteryPercentageRemaining = new("A7AD8041-B45A-4CAE-87A3-EECBB468A9E1");
    private static readonly Guid AcDcPowerSource = new("5D3E9A59-E9D5-4B00-A6BD-FF34FF516548");

    private readonly Window _owner;
    private readonly object _gate = new();
    private readonly List<nint> _registrations = new();
    private HwndSource? _source;
    private BatterySnapshot _current = BatterySnapshot.Unknown;
    private bool _disposed;

    public BatteryProvider(Window owner)
    {
        _owner = owner;
    }

    /// <summary>Raised with the new snapshot whenever a reading differs from the last one.</summary>
    public event EventHandler<BatterySnapshot>? Changed;

    public BatterySnapshot Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    /// <summary>True when power notifications reach the owner window, so no polling is needed.</summary>
    public bool IsEventDriven { get; private set; }

    public void Start()
    {
        if (_disposed)
            return;
        Poll();

        var handle = new WindowInteropHelper(_owner).Handle;
        _source = handle == nint.Zero ? null : HwndSource.FromHwnd(handle);
        if (_source is null)
            return;

        try
        {
            foreach (var setting in new[] { BatteryPercentageRemaining, AcDcPowerSource })
            {
                var guid = setting;
                var registration = NativeMethods.RegisterPowerSettingNotification(handle, ref guid, DEVICE_NOTIFY_WINDOW_HANDLE);
                if (registration != nint.Zero)
                    _registrations.Add(registration);
            }
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            Log.Warn($"Notifikasi daya tidak tersedia: {ex.Message}");
        }

        // WM_POWERBROADCAST with PBT_APMPOWERSTATUSCHANGE reaches every top-level window, so the
        // hook is useful even when no setting could be registered; without any registration the
        // percent would only move on plug changes, so that case still counts as polled.
        _source.AddHook(WndProc);
        IsEventDriven = _registrations.Count > 0;
    }

    /// <summary>Reads the status now; raises <see cref="Changed"/> when it differs.</summary>
    public BatterySnapshot Poll()
    {
        var next = Read();
        bool changed;
        lock (_gate)
        {
            changed = next != _current;
            _current = next;
        }
        if (changed && !_disposed)
            Changed?.Invoke(this, next);
        return next;
    }

    private static BatterySnapshot Read()
    {
        try
        {
            if (!NativeMethods.GetSystemPowerStatus(out var status))
                return BatterySnapshot.Unknown;
            return BatteryStatusParser.Parse(
                status.ACLineStatus, status.BatteryFlag, status.BatteryLifePercent, status.BatteryLifeTime);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            return BatterySnapshot.Unknown;
        }
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_POWERBROADCAST
            && (wParam == PBT_POWERSETTINGCHANGE || wParam == PBT_APMPOWERSTATUSCHANGE))
        {
            Poll();
        }
        return nint.Zero;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _source?.RemoveHook(WndProc);
        _source = null;
        foreach (var registration in _registrations)
        {
            try
            {
                NativeMethods.UnregisterPowerSettingNotification(registration);
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
            {
            }
        }
        _registrations.Clear();
    }
}
