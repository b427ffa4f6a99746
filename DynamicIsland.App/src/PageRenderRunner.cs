/*
 * Renders a fixed set of expanded pages and two sample agent panels to PNG files for visual
 * review, then shuts the app down. Start queues eight pages and two panel actions and starts a
 * timer. Each Pump tick either waits for the pending item's ready time and renders it, opens the
 * next page, or, once the pages are used up, runs the next panel action. Render draws the island
 * surface over a dark backdrop at full size into a bitmap and saves it. When both queues are empty
 * and nothing is pending, the timer stops, a summary is printed and the shutdown callback runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DynamicIsland.App.Services;
using DynamicIsland.App.Views;
using DynamicIsland.Core.State;

namespace DynamicIsland.App;

/// <summary>
/// Renders the expanded pages listed in Start and the two sample agent panels to PNG, then exits.
/// Used for visual review without screen capture.
/// </summary>
internal sealed class PageRenderRunner
{
    private readonly OverlayWindow _overlay;
    private readonly Action _shutdown;
    /// <summary>
    /// Ticks every 150 ms at ContextIdle, so they come after pending layout and render work.
    /// </summary>
    private readonly DispatcherTimer _driver;
    private readonly string _outputDirectory;
    private readonly Queue<(string name, IslandPage page)> _pages = new();
    /// <summary>
    /// Each extra holds a file name and an action that sets up the panel; the actions run only when
    /// they are dequeued, not at Start.
    /// </summary>
    private readonly Queue<(string name, Action show)> _extras = new();
    private DateTimeOffset _readyAt;
    /// <summary>
    /// Non-null while one item is set up and waiting for _readyAt before its capture.
    /// </summary>
    private string? _active;
    /// <summary>
    /// Counts only files actually saved, so the summary can report fewer than the ten queued items.
    /// </summary>
    private int _rendered;

    public PageRenderRunner(OverlayWindow overlay, Action shutdown, string outputDirectory)
    {
        _overlay = overlay;
        _shutdown = shutdown;
        _outputDirectory = outputDirectory;
        _driver = new DispatcherTimer(DispatcherPriority.ContextIdle)
        {
            Interval = TimeSpan.FromMilliseconds(150),
        };
        _driver.Tick += (_, _) => Pump();
    }

    public void Start()
    {
        _overlay.HoverEnabled = false;
        _overlay.GazeTrackingEnabled = false;
        Directory.CreateDirectory(_outputDirectory);

        // The file name is the enum name, so Widgets is saved as "Widgets.png".
        foreach (IslandPage page in new[] { IslandPage.Widgets, IslandPage.Music, IslandPage.ChatAi, IslandPage.Level, IslandPage.Settings, IslandPage.Clipboard, IslandPage.Notifications, IslandPage.Shelf })
        {
            _pages.Enqueue((page.ToString(), page));
        }
        _extras.Enqueue(("Agent", () => _overlay.ShowSampleAgentPanel()));
        _extras.Enqueue(("AgentWorking", () => _overlay.ShowSampleAgentWorkingPanel()));

        _driver.Start();
    }

    private void Pump()
    {
        // All three conditions must hold, so the last item is rendered before shutdown.
        if (_pages.Count == 0 && _extras.Count == 0 && _active is null)
        {
            _driver.Stop();
            System.Console.WriteLine($"[RENDER] selesai {_rendered} halaman -> {_outputDirectory}");
            Log.Info($"[RENDER] selesai {_rendered} halaman");
            _shutdown();
            return;
        }

        if (_active is not null)
        {
            if (DateTimeOffset.UtcNow < _readyAt)
            {
                return;
            }
            // Render catches its own exceptions, so _active is cleared and the run continues even
            // after a failed capture.
            Render(_active);
            _active = null;
            return;
        }

        // All pages are rendered before any extra panel, so the extras appear last in the output.
        if (_pages.Count > 0)
        {
            (string name, IslandPage page) = _pages.Dequeue();
            _active = name;
            _overlay.OpenPageForAudit(page);
            // Waits at least 850 ms after opening a page; with 150 ms ticks the capture falls on
            // the first tick after that.
            _readyAt = DateTimeOffset.UtcNow.AddMilliseconds(850);
            return;
        }

        (string extraName, Action show) = _extras.Dequeue();
        _active = extraName;
        System.Console.WriteLine($"[RENDER] siapkan {extraName}");
        Log.Info($"[RENDER] siapkan {extraName}");
        // If the setup action throws, the item stays active and a capture is still taken after the
        // wait, showing whatever the surface displays at that point.
        try { show(); }
        catch (System.Exception ex)
        {
            System.Console.WriteLine($"[RENDER] {extraName} gagal disiapkan: {ex.Message}");
            Log.Error($"[RENDER] {extraName} gagal disiapkan", ex);
        }
        // Extras get a longer wait of 1200 ms than the 850 ms used for pages.
        _readyAt = DateTimeOffset.UtcNow.AddMilliseconds(1200);
    }

    private void Render(string name)
    {
        try
        {
            // Capture the visible island surface, not the whole window.
            FrameworkElement surface = _overlay.IslandSurfaceForRender;
            // Rounded up, so a 311.4-unit width becomes 312 pixels and no edge is cut off.
            int width = (int)System.Math.Ceiling(surface.ActualWidth);
            int height = (int)System.Math.Ceiling(surface.ActualHeight);
            if (width <= 0 || height <= 0)
            {
                Log.Warn($"[RENDER] {name}: ukuran 0, dilewati");
                return;
            }

            // Dark backdrop first, then the surface on top.
            var bitmap = new RenderTargetBitmap(
                width,
                height,
                96,
                96,
                PixelFormats.Pbgra32);
            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(32, 32, 36)), null,
                    new Rect(0, 0, width, height));
                // Drawing through a VisualBrush places the surface at the bitmap origin,
                // wherever it actually sits in the window, as for the nav-row shots.
                dc.DrawRectangle(new VisualBrush(surface), null, new Rect(0, 0, width, height));
            }
            bitmap.Render(dv);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            string path = System.IO.Path.Combine(_outputDirectory, name + ".png");
            using FileStream stream = File.Create(path);
            encoder.Save(stream);
            // Incremented only after the file has been saved, so failed captures are not counted.
            _rendered++;
            System.Console.WriteLine($"[RENDER] {name} {width}x{height} -> {path}");
            Log.Info($"[RENDER] {name} {width}x{height}");
        }
        catch (System.Exception ex)
        {
            Log.Error($"[RENDER] {name} gagal", ex);
            System.Console.WriteLine($"[RENDER] {name} gagal: {ex.Message}");
        }
    }
}
