using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DynamicIsland.App.Services;
using DynamicIsland.App.Views;
using DynamicIsland.Core.Animation;

namespace DynamicIsland.App;

/// <summary>
/// Renders both island silhouettes to a PNG, for the run log.
///
/// The floating shape is drawn above the attached one, each on its own band
/// with a fixed pixel gap between them, so each outline can be inspected on
/// its own. Both bounds are logged alongside the file.
/// </summary>
internal static class ShapeRunner
{
    public static void Run(string outputPath)
    {
        const double width = 150;
        const double height = 30;
        const double corner = 14d;
        const double cornerIn = 10d;
        const double gap = 16;

        // A shape that shows its inner corners can be wider than the base width, so the canvas
        // takes the larger of the two.
        var pulledWidth = IslandShapePoints.TotalWidth(width, cornerIn);
        var canvasWidth = Math.Max(width, pulledWidth);
        var attached = IslandShapeGeometry.Create(width, height, corner, cornerIn, NotchAttachment.Attached);
        var floating = IslandShapeGeometry.Create(width, height, corner, cornerIn, NotchAttachment.Floating);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Black background band behind the floating shape.
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, canvasWidth, height));

            var brush = new SolidColorBrush(Color.FromRgb(239, 237, 232));
            // Alpha 102 of 255 makes the border about 40% opaque.
            var border = new Pen(new SolidColorBrush(Color.FromArgb(102, 239, 237, 232)), 1);

            dc.DrawGeometry(brush, border, floating);
            // Moves the attached shape to the lower band, height plus gap below the floating one.
            dc.PushTransform(new TranslateTransform(0, height + gap));
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, canvasWidth, height));
            dc.DrawGeometry(brush, border, attached);
            dc.Pop();
        }

        var bitmap = new RenderTargetBitmap(
            (int)(canvasWidth * 3), (int)((height * 2 + gap) * 3), 288, 288, PixelFormats.Pbgra32);
        bitmap.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        using (var stream = File.Create(outputPath))
        {
            encoder.Save(stream);
            Log.Info($"[SHAPEPNG] ditulis {outputPath} " +
                     $"attached={attached.Bounds} floating={floating.Bounds}");
        }
    }
}
