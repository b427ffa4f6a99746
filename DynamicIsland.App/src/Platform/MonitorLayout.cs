using DynamicIsland.App.Interop;
using DynamicIsland.Core.Animation;
using Forms = System.Windows.Forms;

namespace DynamicIsland.App.Platform;

/// <summary>
/// Where the overlay window sits, in WPF units (DIP), for one island geometry on one monitor.
/// The screen edges are kept so the window can be centred again at another width.
/// </summary>
public readonly record struct WindowPlacement(
    double Left,
    double Top,
    double Width,
    double Height,
    double Scale,
    double ScreenLeft,
    double ScreenWidth)
{
    public double CenteredLeft(double width) => PillPlacement.CenteredWindowLeft(ScreenLeft, ScreenWidth, width);
}

/// <summary>
/// Picks the monitor the island (and its dialogs) belong on and turns an island geometry into a
/// window placement on it, so every window converts device pixels to DIP the same way.
/// </summary>
public static class MonitorLayout
{
    /// <summary>
    /// Room around the pill inside the window, per side, so the outline and shadow are not cut.
    /// </summary>
    private const double SideMargin = 16;
    private const double BottomMargin = 16;

    private const int MDT_EFFECTIVE_DPI = 0;

    /// <summary>
    /// The screen under the cursor, so the island follows the user to the monitor being used;
    /// the primary screen when the cursor cannot be read.
    /// </summary>
    public static Forms.Screen ResolveTargetScreen()
    {
        try
        {
            if (NativeMethods.GetCursorPos(out var cursor))
            {
                return Forms.Screen.FromPoint(new System.Drawing.Point(cursor.X, cursor.Y));
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }

        return Forms.Screen.PrimaryScreen ?? Forms.Screen.AllScreens[0];
    }

    /// <summary>
    /// Device pixels per DIP on that screen (1.0 at 96 DPI, 1.5 at 144 DPI).
    /// </summary>
    public static double ScaleFor(Forms.Screen screen)
    {
        try
        {
            var bounds = screen.Bounds;
            var center = new POINT { X = bounds.Left + bounds.Width / 2, Y = bounds.Top + bounds.Height / 2 };
            var monitor = NativeMethods.MonitorFromPoint(center, NativeMethods.MONITOR_DEFAULTTONEAREST);
            if (monitor != nint.Zero
                && NativeMethods.GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dpiX, out _) == NativeMethods.S_OK
                && dpiX > 0)
            {
                return dpiX / 96d;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Windows before 8.1 has no per-monitor DPI; the system scale below applies.
        }

        using var graphics = System.Drawing.Graphics.FromHwnd(nint.Zero);
        return graphics.DpiX > 0 ? graphics.DpiX / 96d : 1d;
    }

    /// <summary>
    /// A window as wide as the geometry plus the side margins (never wider than the screen),
    /// centred horizontally and touching the top edge of the screen.
    /// </summary>
    public static WindowPlacement Compute(IslandGeometry geometry, Forms.Screen screen)
    {
        var scale = ScaleFor(screen);
        if (scale <= 0 || double.IsNaN(scale))
        {
            scale = 1;
        }

        var bounds = screen.Bounds;
        var screenLeft = bounds.Left / scale;
        var screenTop = bounds.Top / scale;
        var screenWidth = bounds.Width / scale;
        var screenHeight = bounds.Height / scale;

        var width = Math.Min(Math.Max(1, geometry.Width) + 2 * SideMargin, screenWidth);
        var height = Math.Min(Math.Max(1, geometry.Height) + BottomMargin, screenHeight);
        var left = PillPlacement.CenteredWindowLeft(screenLeft, screenWidth, width);
        return new WindowPlacement(left, screenTop, width, height, scale, screenLeft, screenWidth);
    }
}
