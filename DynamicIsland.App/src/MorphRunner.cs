/*
 * Builds an off-screen Canvas with one cell per mood pair and time step, draws each cell with a
 * new MochiFaceView set to a morph frame, forces layout by hand, renders the canvas into a 96-DPI
 * bitmap and writes it as a PNG to the given path, creating the folder first.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DynamicIsland.App.Services;
using DynamicIsland.App.Views;
using DynamicIsland.Core.Robot;

namespace DynamicIsland.App;

/// <summary>
/// Alat verifikasi: merender frame perantara morf wajah antar suasana hati dan menyusunnya
/// menjadi satu PNG berkisi — tiap baris satu pasangan suasana, tiap kolom satu titik waktu
/// dari awal sampai akhir.
/// </summary>
internal static class MorphRunner
{
    public static void Run(string outputPath)
    {
        var rows = new[]
        {
            (MochiMood.Happy, MochiMood.Blink),
            (MochiMood.Happy, MochiMood.Thinking),
            (MochiMood.Thinking, MochiMood.Love),
        };

        const int FrameCount = 5;
        const double CellWidth = 104;
        const double CellHeight = 61.760000000000005;
        // Width is 5 × 104 = 520. Height is 3 × 61.76 ≈ 185.28, which the int cast truncates to
        // 185 pixels when the bitmap is created.
        var width = FrameCount * CellWidth;
        var height = rows.Length * CellHeight;

        var stage = new Canvas { Width = width, Height = height };
        stage.Background = new SolidColorBrush(Color.FromRgb(14, 14, 18));

        // Select pairs each mood pair with its index, and deconstruction yields the row index plus
        // the from and to moods.
        foreach (var (row, (from, to)) in rows.Select((pair, index) => (index, pair)))
        {
            for (var column = 0; column < FrameCount; column++)
            {
                // With five columns, t takes the values 0, 0.25, 0.5, 0.75 and 1, so the first
                // column is the start mood and the last is the target mood.
                var t = column / (double)(FrameCount - 1);
                // Each cell gets its own face, because a WPF visual can have only one parent.
                var face = new MochiFaceView(96.0);
                face.DrawMorphFrameForVerification(from, to, t);

                var cell = new ContentControl
                {
                    Content = face.RootForVerification,
                    Width = CellWidth,
                    Height = CellHeight,
                };
                Canvas.SetLeft(cell, column * CellWidth);
                Canvas.SetTop(cell, row * CellHeight);
                stage.Children.Add(cell);
            }
        }

        // The canvas is never placed in a window, so layout never runs on its own. Measure,
        // Arrange and UpdateLayout must come before Render, or the cells are drawn without sizes
        // or positions.
        stage.Measure(new Size(width, height));
        stage.Arrange(new Rect(0, 0, width, height));
        stage.UpdateLayout();

        // At 96 DPI one device-independent unit equals one pixel, so the image size matches the
        // canvas size.
        var bitmap = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(stage);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        // File.Create overwrites any existing file at the path.
        using var stream = File.Create(outputPath);
        encoder.Save(stream);

        Log.Info($"[MORPHPNG] ditulis {outputPath} ({rows.Length} baris x {FrameCount} frame)");
    }
}
