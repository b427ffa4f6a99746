using System.Runtime.InteropServices;
using System.Windows.Threading;
using DynamicIsland.App.Interop;
using DynamicIsland.Core.Settings;

namespace DynamicIsland.App.Platform;

/// <summary>
/// Gives the Windows 11 taskbar the clear or blurred look chosen in the settings, by setting the
/// composition accent (Core's <see cref="TaskbarAccentSpec"/>) on every taskbar window. Explorer
/// puts its own accent back whenever it repaints, so a chosen effect is set again once a second.
/// <see cref="Status"/> reports what Windows actually did, and disposing restores the default look.
/// </summary>
public sealed class TaskbarStyler : IDisposable
{
    private const string PrimaryTaskbarClass = "Shell_TrayWnd";
    private const string SecondaryTaskbarClass = "Shell_SecondaryTrayWnd";

    private readonly DispatcherTimer _refresh;
    private TaskbarStyleMode _mode = TaskbarStyleMode.Default;
    private bool _active;
    private bool _disposed;

    public TaskbarStyler()
    {
        _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _refresh.Tick += (_, _) => _active = ApplySpec(TaskbarAccentSpec.For(_mode));
    }

    public TaskbarEffectStatus Status =>
        new(_mode, _active, IsEnergySaverOn(), WindowStyler.IsWindows11());

    public void Apply(TaskbarStyleMode mode)
    {
        if (_disposed)
        {
            return;
        }

        var previous = _mode;
        _mode = mode;
        if (!WindowStyler.IsWindows11())
        {
            _active = false;
            return;
        }

        if (mode == TaskbarStyleMode.Default)
        {
            _refresh.Stop();
            _active = false;
            // The accent is only cleared when this styler set one, so a default start leaves
            // Explorer's taskbar untouched.
            if (previous != TaskbarStyleMode.Default)
            {
                ApplySpec(TaskbarAccentSpec.Disabled);
            }

            return;
        }

        _active = ApplySpec(TaskbarAccentSpec.For(mode));
        _refresh.Start();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _refresh.Stop();
        if (_mode != TaskbarStyleMode.Default && WindowStyler.IsWindows11())
        {
            ApplySpec(TaskbarAccentSpec.Disabled);
        }

        _mode = TaskbarStyleMode.Default;
        _active = false;
    }

    /// <summary>
    /// True when at least one taskbar was found and every taskbar took the accent.
    /// </summary>
    private static bool ApplySpec(TaskbarAccentSpec spec)
    {
        var taskbars = FindTaskbars();
        if (taskbars.Count == 0)
        {
            return false;
        }

        var policy = new NativeMethods.ACCENT_POLICY
        {
            AccentState = spec.AccentState,
            AccentFlags = spec.AccentFlags,
            GradientColor = unchecked((uint)spec.GradientColor),
        };
        var size = Marshal.SizeOf<NativeMethods.ACCENT_POLICY>();
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(policy, buffer, false);
            var data = new NativeMethods.WINDOWCOMPOSITIONATTRIBDATA
            {
                Attribute = NativeMethods.WCA_ACCENT_POLICY,
                Data = buffer,
                SizeOfData = size,
            };
            var all = true;
            foreach (var hwnd in taskbars)
            {
                all &= NativeMethods.SetWindowCompositionAttribute(hwnd, ref data) != 0;
            }

            return all;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static List<nint> FindTaskbars()
    {
        var result = new List<nint>();
        var primary = NativeMethods.FindWindow(PrimaryTaskbarClass, null);
        if (primary != nint.Zero)
        {
            result.Add(primary);
        }

        // Each further monitor has its own secondary taskbar window.
        var secondary = nint.Zero;
        while ((secondary = NativeMethods.FindWindowEx(nint.Zero, secondary, SecondaryTaskbarClass, null)) != nint.Zero)
        {
            result.Add(secondary);
        }

        return result;
    }

    /// <summary>
    /// SystemStatusFlag 1 means battery saver is on; Windows then draws no transparency effects.
    /// </summary>
    private static bool IsEnergySaverOn()
    {
        try
        {
            return NativeMethods.GetSystemPowerStatus(out var status) && status.SystemStatusFlag == 1;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            return false;
        }
    }
}
