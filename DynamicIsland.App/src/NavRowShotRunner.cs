/*
 * Captures the navigation row of every primary page as PNG files, then shuts the app down. Start
 * queues two shots per page and starts a timer, and each timer tick runs Pump as a small state
 * machine. With no shot pending, Pump dequeues the next one, opens its page, settles the row and
 * sets a ready time. Once that time has passed, a later tick calls Render, which draws the island
 * surface over a dark backdrop into a bitmap cropped to the top 96 pixels and saves it. When the
 * queue is empty and nothing is pending, the timer stops, a summary is printed and the shutdown
 * callback runs.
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
/// Renders the hover/dot navigation row in its two resting states: settled
/// dots while the pointer is away, and the settled icon row once the pointer
/// has come near. Each state of every primary page is saved as a PNG.
/// </summary>
internal sealed class NavRowShotRunner
{
    private readonly OverlayWindow _overlay;
    private readonly Action _shutdown;
    private readonly string _outputDirectory;
    /// <summary>
    /// ContextIdle is below the layout and render priorities, so each tick runs only after pending
    /// layout and drawing work, and Pump sees a surface that is already laid out.
    /// </summary>
    private readonly DispatcherTimer _driver;
    /// <summary>
    /// Each entry holds a file name of the form "&lt;page&gt;-dots" or "&lt;page&gt;-icons" and
    /// whether the pointer is near for that shot.
    /// </summary>
    private readonly Queue<(string name, bool near)> _shots = new();
    /// <summary>
    /// _readyAt is read only while _active is non-null; together they mark one shot that has been
    /// set up and is waiting to be captured.
    /// </summary>
    private DateTimeOffset _readyAt;
    private string? _active;
    /// <summary>
    /// Counts only PNGs that were actually written, so the final summary can be lower than the
    /// number of queued shots.
    /// </summary>
    private int _rendered;

    public NavRowShotRunner(OverlayWindow overlay, Action shutdown, string outputDirectory)
    {
        _overlay = overlay;
        _shutdown = shutdown;
        _outputDirectory = outputDirectory;
        _driver = new DispatcherTimer(DispatcherPriority.ContextIdle)
        {
            Interval = TimeSpan.FromMilliseconds(120),
        };
        _driver.Tick += (_, _) => Pump();
    }

    public void Start()
    {
        // Turns off live pointer input so that only the forced settle below decides the row state
        // during capture.
        _overlay.HoverEnabled = false;
        _overlay.GazeTrackingEnabled = false;
        Directory.CreateDirectory(_outputDirectory);

        // The dots entry is queued before the icons entry for each page, so a page with two shots
        // yields, for example, "Music-dots" then "Music-icons".
        foreach (IslandPage page in ExpandedDeck.PrimaryOrder)
        {
            _shots.Enqueue(($"{page}-dots", false));
            _shots.Enqueue(($"{page}-icons", true));
        }

        _driver.Start();
    }

    private void Pump()
    {
        // The run ends only when nothing is queued and no capture is waiting, so the last shot is
        // always rendered before shutdown.
        if (_shots.Count == 0 && _active is null)
        {
            _driver.Stop();
            System.Console.WriteLine($"[NAVROW] selesai {_rendered} gambar -> {_outputDirectory}");
            Log.Info($"[NAVROW] selesai {_rendered} gambar");
            _shutdown();
            return;
        }

        if (_active is not null)
        {
            if (DateTimeOffset.UtcNow < _readyAt)
            {
                return;
            }
            // Render catches its own exceptions, so _active is cleared even after a failed shot
            // and the run moves on instead of stalling.
            Render(_active);
            _active = null;
            return;
        }

        (string name, bool near) = _shots.Dequeue();
        // Strips the suffix after the last dash: "Music-icons" gives "Music", which is then parsed
        // as a page.
        string pageName = name[..name.LastIndexOf('-')];
        // If the name does not parse, no page is opened, but the row is still settled and the shot
        // is taken of whatever page is showing.
        if (System.Enum.TryParse<IslandPage>(pageName, out IslandPage page))
        {
            _overlay.OpenPageForAudit(page);
        }

        // Settle the row at rest: pointer near for the icons, far for the dots.
        _overlay.PumpNavRowToRestForVerification(near ? 2 : 400);

        _active = name;
        // With 120 ms ticks, the capture happens on the first tick at or after this 700 ms mark,
        // so about 720 to 840 ms after setup.
        _readyAt = DateTimeOffset.UtcNow.AddMilliseconds(700);
    }

    private void Render(string name)
    {
        try
        {
            // Capture the visible island surface, not the whole window, and
            // crop the bitmap to the island height.
            FrameworkElement surface = _overlay.IslandSurfaceForRender;
            // Rounds up so that fractional sizes are not cut off: an ActualWidth of 311.4 gives a
            // 312-pixel bitmap.
            int width = (int)System.Math.Ceiling(surface.ActualWidth);
            int height = (int)System.Math.Ceiling(surface.ActualHeight);
            if (width <= 0 || height <= 0)
            {
                Log.Warn($"[NAVROW] {name}: ukuran 0, dilewati");
                return;
            }

            int wantHeight = 96;
            // Caps the saved height at 96: a 240-pixel-tall surface is saved as its top 96 rows,
            // while a 60-pixel one is kept whole.
            int renderH = System.Math.Min(height, wantHeight);
            var brush = new VisualBrush(surface);
            // Dark backdrop under the surface.
            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(11, 11, 12)), null, new Rect(0, 0, width, height));
                dc.DrawRectangle(brush, null, new Rect(0, 0, width, height));
            }
            // At 96 DPI one device-independent unit is one pixel, so the bitmap matches the
            // rounded surface size exactly.
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(dv);
            // The crop rectangle starts at the origin, so only the top band of the surface, where
            // the row sits, is kept.
            var cropped = new CroppedBitmap(bitmap, new Int32Rect(0, 0, width, renderH));

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(cropped));
            string path = System.IO.Path.Combine(_outputDirectory, name + ".png");
            using FileStream stream = File.Create(path);
            encoder.Save(stream);
            _rendered++;
            System.Console.WriteLine($"[NAVROW] {name} {width}x{renderH} -> {path}");
            Log.Info($"[NAVROW] {name} {width}x{renderH}");
            System.Console.WriteLine("[NAVROW] " + _overlay.DescribeNavRowLayoutForVerification());
        }
        catch (System.Exception ex)
        {
            Log.Error($"[NAVROW] {name} gagal", ex);
            System.Console.WriteLine($"[NAVROW] {name} gagal: {ex.Message}");
        }
    }
}
