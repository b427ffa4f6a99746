using System;
using System.Collections.Generic;
using System.Windows.Threading;
using DynamicIsland.App.Services;
using DynamicIsland.App.Views;

namespace DynamicIsland.App;

/// <summary>
/// Memamerkan setiap halaman panel satu demi satu dan mencatat deskripsi layoutnya, agar
/// perubahan tata letak bisa disandingkan antar-konfigurasi tanpa harus klik-klik manual.
/// </summary>
internal sealed class DesignCheckRunner
{
    private readonly OverlayWindow _overlay;
    private readonly Action _shutdown;
    private readonly DispatcherTimer _driver;
    private readonly Queue<(string Name, Action Show)> _pages = new();
    private DateTimeOffset _holdUntil;
    private string? _active;

    public DesignCheckRunner(OverlayWindow overlay, Action shutdown)
    {
        _overlay = overlay;
        _shutdown = shutdown;
        // Background priority puts each tick below WPF layout and render work, so a page's layout
        // is settled before the next one is shown.
        _driver = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(80) };
        _driver.Tick += (_, _) => Pump();
    }

    public void Start()
    {
        _overlay.HoverEnabled = false;
        _overlay.GazeTrackingEnabled = false;

        _pages.Enqueue(("clipboard", _overlay.ShowSampleClipboardPanel));
        _pages.Enqueue(("music", _overlay.ShowSampleMediaPanel));
        _pages.Enqueue(("teleprompter", _overlay.ShowSampleTeleprompterPanel));
        _pages.Enqueue(("lyrics", _overlay.ShowSampleLyricsPanel));
        _pages.Enqueue(("controls", _overlay.ShowControlsPanel));
        _pages.Enqueue(("devices", _overlay.ShowDevicesPanel));
        _pages.Enqueue(("chatai", _overlay.ShowSampleChatAiPanel));
        _pages.Enqueue(("notifications", _overlay.ShowSampleNotificationPanel));
        _pages.Enqueue(("settings", _overlay.ShowSettingsPanel));
        _pages.Enqueue(("level", _overlay.ShowLevelPanel));
        _pages.Enqueue(("launcher", _overlay.ShowSampleLauncherPanel));
        _pages.Enqueue(("widgets", _overlay.ShowSampleWidgetsPanel));
        _pages.Enqueue(("shelf", _overlay.ShowSampleShelfPanel));

        _driver.Start();
    }

    private void Pump()
    {
        // _active is null only before the first page, so that page shows at once. Later pages, and
        // the shutdown after the last one, wait out the 3.2 s hold, checked every 80 ms, so each
        // lasts about 3.2 to 3.28 s.
        if (_active is not null && DateTimeOffset.UtcNow < _holdUntil)
        {
            return;
        }

        // Once the queue is empty the timer stops first, so no further tick can run after shutdown
        // is requested.
        if (_pages.Count == 0)
        {
            _driver.Stop();
            Console.WriteLine("[DESIGN] selesai");
            Log.Info("[DESIGN] selesai. layout=" + _overlay.DescribeLayout("akhir"));
            _shutdown();
            return;
        }

        (string name, Action show) = _pages.Dequeue();
        _active = name;
        // The hold is set before show(), so a page that throws still uses up its slot and the run
        // moves on.
        _holdUntil = DateTimeOffset.UtcNow.AddSeconds(3.2);
        try
        {
            show();
        }
        catch (Exception ex)
        {
            Log.Error($"[DESIGN] gagal membuka {name}", ex);
            // A failed page is logged and skipped. It is not retried, and its layout is not
            // described.
            return;
        }

        Console.WriteLine($"[DESIGN] {name}");
        Log.Info($"[DESIGN] {name} :: {_overlay.DescribeLayout(name)}");
    }
}
