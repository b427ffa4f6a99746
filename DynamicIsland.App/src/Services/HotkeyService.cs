using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using DynamicIsland.App.Interop;

namespace DynamicIsland.App.Services;

/// <summary>
/// System-wide keyboard shortcuts for the island. Windows delivers WM_HOTKEY to the window that
/// registered the key, so the keys are bound to the owner's handle and read from its message hook.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    private readonly nint _hwnd;
    private readonly HwndSource? _source;
    private readonly Dictionary<int, Action> _callbacks = new();
    private bool _disposed;

    /// <summary>
    /// The owner must already have a handle (it has been shown).
    /// </summary>
    public HotkeyService(Window owner)
    {
        _hwnd = new WindowInteropHelper(owner).EnsureHandle();
        _source = HwndSource.FromHwnd(_hwnd);
        _source?.AddHook(WndProc);
    }

    /// <summary>
    /// False when the key cannot be registered, usually because another application holds it.
    /// </summary>
    public bool Register(int id, ModifierKeys modifiers, Key key, Action callback)
    {
        if (_disposed || _hwnd == nint.Zero)
        {
            return false;
        }

        var virtualKey = (uint)KeyInterop.VirtualKeyFromKey(key);
        // WPF's Alt, Control, Shift and Windows flags carry the same bits as Win32's MOD_* values.
        if (!NativeMethods.RegisterHotKey(_hwnd, id, (uint)modifiers | NativeMethods.MOD_NOREPEAT, virtualKey))
        {
            return false;
        }

        _callbacks[id] = callback;
        return true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (var id in _callbacks.Keys)
        {
            NativeMethods.UnregisterHotKey(_hwnd, id);
        }

        _callbacks.Clear();
        _source?.RemoveHook(WndProc);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_HOTKEY && _callbacks.TryGetValue((int)wParam, out var callback))
        {
            handled = true;
            try
            {
                callback();
            }
            catch (Exception ex)
            {
                // A failing shortcut must not take the message loop down with it.
                Log.Error($"Hotkey {(int)wParam} gagal", ex);
            }
        }

        return nint.Zero;
    }
}
