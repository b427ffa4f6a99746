/*
 * Declares sequentially laid-out structs whose field order mirrors the native Win32 layouts for
 * margins and monitor bounds passed through interop.
 */
using System.Runtime.InteropServices;

namespace DynamicIsland.App.Interop;

[StructLayout(LayoutKind.Sequential)]
internal struct MARGINS
{
    public int Left;
    public int Right;
    public int Top;
    public int Bottom;
}

[StructLayout(LayoutKind.Sequential)]
internal struct MONITORINFO
{
    public int cbSize;
    public RECT rcMonitor;
    public RECT rcWork;
    public uint dwFlags;
}
