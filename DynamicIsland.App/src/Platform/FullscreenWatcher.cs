using System.Runtime.InteropServices;
using System.Windows.Threading;
using DynamicIsland.App.Interop;
using DynamicIsland.Core.Layout;

namespace DynamicIsland.App.Platform;

/// <summary>
/// Polls the Z-order on a dispatcher timer (once a second by default) and
/// publishes a fullscreen-or-not transition event.
///
/// A window counts as covering when its window rect covers the work area of the
/// island's monitor; whether that means fullscreen is decided by
/// <see cref="FullscreenRules"/> from the window's collected facts.
/// </summary>
public sealed class FullscreenWatcher : IDisposable
{
    /// <summary>
    /// Index of the window style in GetWindowLongPtr.
    /// </summary>
    private const int GWL_STYLE = -16;

    /// <summary>
    /// Upper bound on the Z-order scan. The cap exists so a pathological
    /// Z-order chain cannot spin the poll timer.
    /// </summary>
    private const int MaxScanWindows = 1024;

    private readonly DispatcherTimer _timer;
    private readonly uint _ownProcessId;
    private readonly Func<nint>? _islandWindow;
    /// <summary>
    /// Last state published by Poll; a change event fires only when Detect returns something
    /// different.
    /// </summary>
    private bool _lastState;
    private bool _disposed;

    /// <summary>
    /// The window last judged fullscreen. Used by the forgiveness check, which
    /// only applies while the same window keeps the same style and rect.
    /// </summary>
    private nint _remembered;

    /// <summary>
    /// The window last judged as covering without being fullscreen, for the
    /// diagnostics record. Zero when there is none.
    /// </summary>
    private nint _covered;

    /// <summary>
    /// The style of <see cref="_remembered"/>, captured at the same moment.
    /// </summary>
    private long _rememberedStyle;

    /// <summary>
    /// The rect <see cref="_remembered"/> covered.
    /// </summary>
    private RECT _rememberedRect;

    public event EventHandler<bool>? FullscreenChanged;
    public bool IsFullscreen { get; private set; }

    /// <summary>One-line record of what the last state change was attributed to,
    /// for the diagnostics surface. <c>"0x... pid=... class=..."</c> for a window,
    /// <c>"none"</c> when there was none.</summary>
    public string LastDecision { get; private set; } = "none";

    public FullscreenWatcher(TimeSpan? interval = null)
        : this(null, interval)
    {
    }

    /// <param name="islandWindow">
    /// Returns the island window's handle, or zero when it cannot be resolved.
    /// Used to pick the monitor the island is on.
    /// </param>
    public FullscreenWatcher(Func<nint>? islandWindow, TimeSpan? interval = null)
    {
        // Own windows are flagged by process id so the rules can leave the island out.
        _ownProcessId = (uint)Environment.ProcessId;
        _islandWindow = islandWindow;
        _timer = new DispatcherTimer
        {
            Interval = interval ?? TimeSpan.FromSeconds(1),
        };
        // Tick runs on the dispatcher thread that made the timer, so Poll and every field here
        // stay on one thread.
        _timer.Tick += (_, _) => Poll();
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _timer.Start();
        // Polls at once so the state is known before the first tick.
        Poll();
    }

    public void Stop() => _timer.Stop();

    /// <summary>
    /// Turns polling on or off under the user's control, without undoing the
    /// disposable/started lifecycle.
    ///
    /// Disabling while fullscreen was reported fires a trailing change event back
    /// to not-fullscreen, so the island is not left suppressed.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        if (_disposed)
            return;

        if (enabled)
        {
            if (!_timer.IsEnabled)
            {
                _timer.Start();
                // Polls at once on re-enable rather than waiting a full interval.
                Poll();
            }
            return;
        }

        _timer.Stop();
        if (_lastState)
        {
            _lastState = false;
            IsFullscreen = false;
            // Clears the forgiveness memory, so a later re-enable judges the window afresh.
            _remembered = IntPtr.Zero;
            FullscreenChanged?.Invoke(this, false);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _timer.Stop();
    }

    private void Poll()
    {
        var state = Detect();
        if (state == _lastState)
            return;
        _lastState = state;
        IsFullscreen = state;
        // Keep the transition's account of itself until the next one.
        LastDecision = _lastState ? DescribeWindow(_remembered) : DescribeWindow(_covered);
        // Clears the diagnostics window so it cannot be attributed to a later transition.
        _covered = IntPtr.Zero;
        FullscreenChanged?.Invoke(this, state);
    }

    /// <summary>
    /// Short human-readable identity for a window, for the diagnostics record:
    /// handle, owning process, and window class.
    /// </summary>
    private static string DescribeWindow(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
            return "none";
        var className = new char[256];
        var length = NativeMethods.GetClassName(hwnd, className, className.Length);
        // Falls back to "?" when the class name cannot be read, for example after the window has
        // closed.
        var @class = length > 0 ? new string(className, 0, length) : "?";
        NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
        return $"0x{hwnd.ToInt64():X} pid={pid} class={@class}";
    }

    private bool Detect()
    {
        // Without a monitor, the forgiveness memory is dropped too, so a stale match cannot carry
        // over.
        var monitor = TargetMonitor();
        if (monitor == IntPtr.Zero)
        {
            _remembered = IntPtr.Zero;
            _covered = IntPtr.Zero;
            return false;
        }

        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!NativeMethods.GetMonitorInfo(monitor, ref info))
        {
            _remembered = IntPtr.Zero;
            _covered = IntPtr.Zero;
            return false;
        }

        var foreground = NativeMethods.GetForegroundWindow();

        // The notification state is queried at most once per pass.
        bool? notificationFullscreen = null;

        // Walk the top-level windows in Z-order, not just the foreground one.
        // The scan is bounded by `MaxScanWindows`.
        var candidate = NativeMethods.GetTopWindow(IntPtr.Zero);
        for (var scanned = 0; scanned < MaxScanWindows && candidate != IntPtr.Zero; scanned++)
        {
            // The next window is fetched before evaluating, so the walk goes on even if evaluation
            // changes or loses the current window.
            var next = NativeMethods.GetWindow(candidate, NativeMethods.GW_HWNDNEXT);

            if (TryEvaluate(candidate, foreground, info, ref notificationFullscreen,
                    out var scan))
            {
                switch (scan)
                {
                    case FullscreenScan.Fullscreen:
                        _covered = IntPtr.Zero;
                        // Stores the style and rect, so on later passes the same unchanged window
                        // is forgiven even without the notification state.
                        Remember(candidate);
                        return true;
                    // The topmost window that covers the work area decides the result; windows
                    // below it are never looked at.
                    case FullscreenScan.Covered:
                        // Covered but not fullscreen: record the window for the
                        // diagnostics and stop scanning.
                        _covered = candidate;
                        _remembered = IntPtr.Zero;
                        return false;
                }
            }

            candidate = next;
        }

        _remembered = IntPtr.Zero;
        _covered = IntPtr.Zero;
        return false;
    }

    /// <summary>
    /// Gathers one window's platform facts and runs them through the rule, with
    /// the forgiveness check applied around it.
    ///
    /// Returns false when the window is skipped: not visible, an empty rect, or
    /// not covering the work area.
    /// </summary>
    private bool TryEvaluate(
        nint hwnd,
        nint foreground,
        MONITORINFO info,
        ref bool? notificationFullscreen,
        out FullscreenScan scan)
    {
        scan = FullscreenScan.Ignore;

        if (!NativeMethods.IsWindowVisible(hwnd)
            || !NativeMethods.GetWindowRect(hwnd, out var rect)
            || rect.Width <= 0
            || rect.Height <= 0)
        {
            return false;
        }

        // A 2-pixel tolerance absorbs the small offsets of borderless windows. Windows smaller
        // than the work area are skipped without applying the rules.
        if (!FullscreenRules.CoversArea(rect.Left, rect.Top, rect.Right, rect.Bottom,
                info.rcWork.Left, info.rcWork.Top, info.rcWork.Right, info.rcWork.Bottom, 2))
        {
            return false;
        }

        var coversMonitor = FullscreenRules.CoversArea(rect.Left, rect.Top, rect.Right, rect.Bottom,
            info.rcMonitor.Left, info.rcMonitor.Top, info.rcMonitor.Right, info.rcMonitor.Bottom, 2);

        // Forgiveness is only considered for windows that cover the whole monitor, not just the
        // work area.
        var notificationForgiven = coversMonitor
            && IsForgivenCaption(hwnd, foreground, rect, ref notificationFullscreen);

        var facts = new FullscreenWindowFacts(
            IsOwnProcess: IsOwnProcess(hwnd),
            IsShellSurface: IsShellSurface(hwnd),
            IsVisible: true,
            IsMinimized: NativeMethods.IsIconic(hwnd),
            IsCloaked: IsCloaked(hwnd),
            HasToolWindowStyle: HasExStyle(hwnd, NativeMethods.WS_EX_TOOLWINDOW),
            HasAppWindowStyle: HasExStyle(hwnd, NativeMethods.WS_EX_APPWINDOW),
            HasCaptionBar: HasCaptionBar(hwnd),
            HasBorder: true,
            CoversMonitor: coversMonitor);

        scan = FullscreenRules.Evaluate(facts, notificationForgiven);
        return true;
    }

    /// <summary>
    /// Whether the window is forgiven: either it is the foreground window while
    /// the shell's notification state counts as fullscreen, or it is the
    /// remembered window with the same style and the same rect as before.
    /// </summary>
    private bool IsForgivenCaption(nint hwnd, nint foreground, RECT rect, ref bool? notificationFullscreen)
    {
        var fullscreenUserNotice = false;
        if (hwnd == foreground)
        {
            // Queries the shell at most once per Detect pass and caches the result in the caller's
            // variable, so later windows reuse it.
            fullscreenUserNotice = notificationFullscreen
                ?? (bool)(notificationFullscreen = QueryNotificationFullscreen());
            if (fullscreenUserNotice)
                return true;
        }

        if (hwnd != _remembered)
            return false;

        // Any change in style or position, such as leaving borderless mode, ends the forgiveness,
        // and the window is judged by the plain rules again.
        return NativeMethods.GetWindowLongSafe(hwnd, GWL_STYLE).ToInt64() == _rememberedStyle
               && rect.Left == _rememberedRect.Left
               && rect.Top == _rememberedRect.Top
               && rect.Right == _rememberedRect.Right
               && rect.Bottom == _rememberedRect.Bottom;
    }

    private void Remember(nint hwnd)
    {
        _remembered = hwnd;
        _rememberedStyle = NativeMethods.GetWindowLongSafe(hwnd, GWL_STYLE).ToInt64();
        // Captures the rect after the style; if the call fails, the rect keeps its old value.
        NativeMethods.GetWindowRect(hwnd, out _rememberedRect);
    }

    /// <summary>
    /// The monitor the island may be blocked on.
    ///
    /// The island's own monitor when its handle is known, so a window covering a
    /// different display cannot hide it. Falls back to the foreground window's
    /// monitor otherwise.
    /// </summary>
    private nint TargetMonitor()
    {
        var island = _islandWindow?.Invoke() ?? IntPtr.Zero;
        // IsWindow guards against a handle that was destroyed but still returned by the callback.
        if (island != IntPtr.Zero && NativeMethods.IsWindow(island))
            return NativeMethods.MonitorFromWindow(island, NativeMethods.MONITOR_DEFAULTTONEAREST);

        var foreground = NativeMethods.GetForegroundWindow();
        if (foreground == IntPtr.Zero)
            return IntPtr.Zero;
        return NativeMethods.MonitorFromWindow(foreground, NativeMethods.MONITOR_DEFAULTTONEAREST);
    }

    private bool IsOwnProcess(nint hwnd)
    {
        NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
        return processId == _ownProcessId;
    }

    /// <summary>
    /// Whether the window is DWM-cloaked: the window still exists and is visible,
    /// but nothing of it is on screen.
    /// </summary>
    private static bool IsCloaked(nint hwnd)
    {
        return NativeMethods.DwmGetWindowAttribute(
                   hwnd, NativeMethods.DWMWA_CLOAKED, out var cloaked, sizeof(int)) == NativeMethods.S_OK
               && cloaked != 0;
    }

    private bool QueryNotificationFullscreen()
    {
        try
        {
            // A failed query counts as not fullscreen rather than as an error.
            if (NativeMethods.SHQueryUserNotificationState(out var state) != NativeMethods.S_OK)
                return false;
            return FullscreenRules.NotificationStateMeansFullscreen(state);
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether the window is one of the shell surfaces whose rect may fill the
    /// work area and which therefore must never read as "fullscreen".
    /// </summary>
    private static bool IsShellSurface(nint hwnd)
    {
        var className = new char[256];
        var length = NativeMethods.GetClassName(hwnd, className, className.Length);
        if (length <= 0)
            return false;

        var @class = new string(className, 0, length);
        // Matched by exact class name; any window class not listed here is treated as an ordinary
        // window.
        return @class is
            "Windows.UI.Core.CoreWindow" or   // Start menu, search pane, action center, clock flyout
            "XamlExplorerHostIslandWindow" or // start-flyout host
            "Shell_TrayWnd" or                // primary taskbar
            "NotifyIconOverflowWindow" or    // notification overflow popup
            "MsgrIMEWindowClass" or
            "Progman" or
            "WorkerW";
    }

    /// <summary>
    /// Whether the window has the classic caption bar (WS_CAPTION).
    /// </summary>
    private static bool HasCaptionBar(nint hwnd)
    {
        // WS_CAPTION combines two bits, so both must be set; a lone border bit does not count as a
        // caption.
        return (NativeMethods.GetWindowLongSafe(hwnd, GWL_STYLE).ToInt64()
                & NativeMethods.WS_CAPTION) == NativeMethods.WS_CAPTION;
    }

    private static bool HasExStyle(nint hwnd, int style)
    {
        return (NativeMethods.GetWindowLongSafe(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64()
                & style) == style;
    }
}
