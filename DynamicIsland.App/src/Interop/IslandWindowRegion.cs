namespace DynamicIsland.App.Interop;

/// <summary>
/// Clips a window to a polygon (the pill outline in device pixels). Opaque windows have no
/// per-pixel alpha, so the region is what gives them their shape.
/// </summary>
internal static class IslandWindowRegion
{
    /// <summary>
    /// Sets the window region to the polygon; fewer than three points clears the region. On
    /// success Windows owns the region handle, so it is deleted here only when the call fails.
    /// </summary>
    public static bool Apply(nint hwnd, (int X, int Y)[] points)
    {
        if (hwnd == nint.Zero)
        {
            return false;
        }

        if (points.Length < 3)
        {
            return NativeMethods.SetWindowRgn(hwnd, nint.Zero, true) != 0;
        }

        var native = new POINT[points.Length];
        for (var i = 0; i < points.Length; i++)
        {
            native[i] = new POINT { X = points[i].X, Y = points[i].Y };
        }

        var region = NativeMethods.CreatePolygonRgn(native, native.Length, NativeMethods.RGN_WINDING);
        if (region == nint.Zero)
        {
            return false;
        }

        if (NativeMethods.SetWindowRgn(hwnd, region, true) == 0)
        {
            NativeMethods.DeleteObject(region);
            return false;
        }

        return true;
    }
}
