namespace DynamicIsland.Core.Layout;

/// <summary>
/// The platform facts the fullscreen watcher gathers about one top-level window. They exist so
/// the decision in <see cref="FullscreenRules"/> stays free of Win32 calls and can be tested.
/// </summary>
public readonly record struct FullscreenWindowFacts(
    bool IsOwnProcess,
    bool IsShellSurface,
    bool IsVisible,
    bool IsMinimized,
    bool IsCloaked,
    bool HasToolWindowStyle,
    bool HasAppWindowStyle,
    bool HasCaptionBar,
    bool HasBorder,
    bool CoversMonitor);

/// <summary>
/// Decides whether a window blocks the island as a fullscreen app, apart from the window walk
/// itself, so the rules can be checked without a desktop.
/// </summary>
public static class FullscreenRules
{
    // SHQueryUserNotificationState values: QUNS_BUSY, QUNS_RUNNING_D3D_FULL_SCREEN and
    // QUNS_PRESENTATION_MODE.
    private const int NotificationBusy = 2;
    private const int NotificationD3DFullscreen = 3;
    private const int NotificationPresentation = 4;

    /// <summary>Whether the rect (l, t, r, b) covers the area, give or take the tolerance in pixels.</summary>
    public static bool CoversArea(int l, int t, int r, int b, int areaL, int areaT, int areaR, int areaB, int tolerance)
    {
        return l <= areaL + tolerance
               && t <= areaT + tolerance
               && r >= areaR - tolerance
               && b >= areaB - tolerance;
    }

    /// <summary>
    /// Ignore for windows that never count (our own, the shell, hidden, minimized, cloaked, tool
    /// windows); Fullscreen when the window covers the monitor without a caption or is forgiven;
    /// otherwise Covered.
    /// </summary>
    public static FullscreenScan Evaluate(FullscreenWindowFacts facts, bool notificationForgiven)
    {
        // WS_EX_APPWINDOW puts a tool window back on the taskbar, so only a plain tool window is
        // ignored.
        if (facts.IsOwnProcess
            || facts.IsShellSurface
            || !facts.IsVisible
            || facts.IsMinimized
            || facts.IsCloaked
            || (facts.HasToolWindowStyle && !facts.HasAppWindowStyle))
        {
            return FullscreenScan.Ignore;
        }

        if (facts.CoversMonitor && (!facts.HasCaptionBar || notificationForgiven))
        {
            return FullscreenScan.Fullscreen;
        }

        return FullscreenScan.Covered;
    }

    /// <summary>Whether the shell's user notification state means a fullscreen app is in front.</summary>
    public static bool NotificationStateMeansFullscreen(int state)
    {
        return state is NotificationBusy or NotificationD3DFullscreen or NotificationPresentation;
    }
}
