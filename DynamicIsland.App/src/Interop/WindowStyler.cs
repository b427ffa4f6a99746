/*
 * Adjusts a native window's extended styles, z-order and DWM attributes so it behaves as an
 * overlay. Every public method returns early on a zero handle. The style methods read the current
 * extended style, set or clear bits, and write it back, so unrelated bits survive.
 * ApplyOverlayStyles pairs the style mask with a topmost SetWindowPos call. TryApplyBackdrop runs
 * only on builds that pass IsWindows11 and reports whether its final DWM call succeeded.
 */
namespace DynamicIsland.App.Interop;

internal static class WindowStyler
{
    /// <summary>
    /// ApplyOverlayStyles ORs these bits into the existing extended style; it only adds them and
    /// never clears any.
    /// </summary>
    private static readonly int ExtendedStyleMask = NativeMethods.WS_EX_NOACTIVATE | 0x00000008 | NativeMethods.WS_EX_TOOLWINDOW;

    private const uint SwpShowWindow = 0x0040;

    public static void ApplyOverlayStyles(nint hwnd)
    {
        if (hwnd == nint.Zero)
        {
            return;
        }

        var exStyle = NativeMethods.GetWindowLongSafe(hwnd, NativeMethods.GWL_EXSTYLE);
        exStyle |= ExtendedStyleMask;
        NativeMethods.SetWindowLongSafe(hwnd, NativeMethods.GWL_EXSTYLE, exStyle);
        // The coordinates and size are zero because the NOSIZE and NOMOVE flags make them ignored,
        // so the call only raises the window into the topmost band and shows it without activating
        // it.
        NativeMethods.SetWindowPos(
            hwnd,
            NativeMethods.HWND_TOPMOST,
            0,
            0,
            0,
            0,
            NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOACTIVATE | SwpShowWindow);
    }

    public static bool TryApplyBackdrop(nint hwnd, bool darkMode = true)
    {
        if (hwnd == nint.Zero || !IsWindows11())
        {
            return false;
        }

        // Catching a missing DLL or entry point makes the method return false instead of throwing
        // when the DWM export is absent.
        try
        {
            var value = darkMode ? 1 : 0;
            NativeMethods.DwmSetWindowAttribute(
                hwnd,
                NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE,
                ref value,
                sizeof(int));

            var cornerPreference = 1; // DWMWCP_DONOTROUND
            NativeMethods.DwmSetWindowAttribute(
                hwnd,
                NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE,
                ref cornerPreference,
                sizeof(int));

            var systemBackdropType = 3; // DWMSBT_TRANSIENTWINDOW
            // Only this last call's result decides the return value, so a failure in the dark-mode
            // or corner calls above goes unreported.
            var result = NativeMethods.DwmSetWindowAttribute(
                hwnd,
                NativeMethods.DWMWA_SYSTEMBACKDROP_TYPE,
                ref systemBackdropType,
                sizeof(int));
            return result == NativeMethods.S_OK;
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

    public static void SetNoActivate(nint hwnd, bool enabled)
    {
        if (hwnd == nint.Zero)
        {
            return;
        }

        var exStyle = NativeMethods.GetWindowLongSafe(hwnd, NativeMethods.GWL_EXSTYLE);
        // Only the no-activate bit changes. For example, with enabled false, every other style bit
        // already set is kept.
        var next = enabled ? exStyle | NativeMethods.WS_EX_NOACTIVATE : exStyle & ~NativeMethods.WS_EX_NOACTIVATE;
        NativeMethods.SetWindowLongSafe(hwnd, NativeMethods.GWL_EXSTYLE, next);
    }

    public static void MakeClickThrough(nint hwnd, bool enabled)
    {
        if (hwnd == nint.Zero)
        {
            return;
        }

        var exStyle = NativeMethods.GetWindowLongSafe(hwnd, NativeMethods.GWL_EXSTYLE);
        // Toggles only the transparent bit, using the same read-modify-write pattern as
        // SetNoActivate.
        var next = enabled ? exStyle | NativeMethods.WS_EX_TRANSPARENT : exStyle & ~NativeMethods.WS_EX_TRANSPARENT;
        NativeMethods.SetWindowLongSafe(hwnd, NativeMethods.GWL_EXSTYLE, next);
    }

    public static void SetTopmost(nint hwnd)
    {
        if (hwnd == nint.Zero)
        {
            return;
        }

        // Unlike ApplyOverlayStyles, this call omits the show flag, so it changes z-order without
        // making a hidden window visible.
        NativeMethods.SetWindowPos(
            hwnd,
            NativeMethods.HWND_TOPMOST,
            0,
            0,
            0,
            0,
            NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOACTIVATE);
    }

    internal static bool IsWindows11()
    {
        // Only the build number is compared, so any version whose build is 22000 or higher counts,
        // whatever its major and minor parts are.
        return Environment.OSVersion.Version.Build >= 22000;
    }
}
