// STAND-IN: this file replaces the DirectComposition renderer of the island, which is not part of
// the repository. TryCreate() always reports the renderer as unavailable (null), so the overlay
// keeps its transparent window and draws the pill with its own WPF fill and stroke.
using DynamicIsland.Core.Animation;

namespace DynamicIsland.App.Platform;

/// <summary>
/// Which renderer the overlay asks for. It asks for DirectComposition; when the surface host
/// cannot be created (always, with the stand-in below) the WPF drawing path is used.
/// </summary>
public static class RendererMode
{
    public static bool UseDirectComposition => true;
}

/// <summary>
/// Stand-in for the DirectComposition surface that would draw the island pill behind the WPF
/// content. It exists so the overlay's renderer path compiles; no instance is ever created.
/// </summary>
public sealed class IslandSurfaceHost : IDisposable
{
    private IslandSurfaceHost()
    {
    }

    /// <summary>
    /// Raised when a running renderer loses its device; the overlay then falls back to WPF.
    /// The stand-in never runs, so it never raises it.
    /// </summary>
    public event Action? BecameUnavailable
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Returns null: the composition renderer is not available in this build.
    /// </summary>
    public static IslandSurfaceHost? TryCreate() => null;

    public bool Attach(nint hwnd) => false;

    public void SyncBounds()
    {
    }

    public void RenderFrame(double width, double height, double radius, double flare, NotchAttachment attachment,
        double left, double top, double scale, double opacity)
    {
    }

    public void Dispose()
    {
    }
}
