using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using DynamicIsland.App.Interop;
using DynamicIsland.Core.Providers;

namespace DynamicIsland.App.Services;

/// <summary>
/// Riwayat salinan untuk halaman Clipboard: jendela pemilik didaftarkan sebagai pendengar
/// clipboard (WM_CLIPBOARDUPDATE), tiap salinan teks atau gambar masuk ke
/// <see cref="ClipboardHistory"/>; PNG gambar hanya disimpan bila
/// <see cref="ClipboardImagePolicy"/> mengizinkan ukurannya.
/// </summary>
public sealed class ClipboardProvider : IDisposable
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;

    private readonly ClipboardHistory _history = new();
    private HwndSource? _source;
    private nint _hwnd;

    /// <summary>Raised on the UI thread when the history changed.</summary>
    public event EventHandler? Changed;

    /// <summary>Newest first.</summary>
    public IReadOnlyList<ClipboardEntry> Entries => _history.Entries;

    /// <summary>Starts listening on the owner window; false when the listener cannot be registered.</summary>
    public bool Start(Window owner)
    {
        _hwnd = new WindowInteropHelper(owner).Handle;
        _source = _hwnd == nint.Zero ? null : HwndSource.FromHwnd(_hwnd);
        if (_source is null || !NativeMethods.AddClipboardFormatListener(_hwnd))
        {
            _source = null;
            return false;
        }
        _source.AddHook(WndProc);
        return true;
    }

    public void SetCapacity(int capacity)
    {
        var before = _history.Count;
        _history.SetCapacity(Math.Max(1, capacity));
        if (_history.Count != before)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE)
            Capture();
        return nint.Zero;
    }

    private void Capture()
    {
        ClipboardEntry? entry = null;
        try
        {
            if (Clipboard.ContainsText())
            {
                entry = new ClipboardEntry(Clipboard.GetText(), false, null, DateTimeOffset.UtcNow);
            }
            else if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
            {
                var png = EncodePng(image);
                entry = new ClipboardEntry(string.Empty, true, (image.PixelWidth, image.PixelHeight),
                    DateTimeOffset.UtcNow, ClipboardImagePolicy.IsStorable(png.Length) ? png : null);
            }
        }
        catch (ExternalException ex)
        {
            // Another application still holds the clipboard open; this copy is skipped.
            Log.Warn($"Clipboard tidak terbaca: {ex.Message}");
            return;
        }

        if (entry is not null && _history.Add(entry))
            Changed?.Invoke(this, EventArgs.Empty);
    }

    private static byte[] EncodePng(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    public void Dispose()
    {
        if (_source is null)
            return;
        _source.RemoveHook(WndProc);
        NativeMethods.RemoveClipboardFormatListener(_hwnd);
        _source = null;
    }
}
