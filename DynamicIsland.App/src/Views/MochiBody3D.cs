using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using DynamicIsland.Core.Robot;
using Path = System.Windows.Shapes.Path;

namespace DynamicIsland.App.Views;

/// <summary>
/// The 3-D shading layers of Mochi's head, shared by MochiView, MochiFaceView and MochiPortrait so
/// the three renderers look alike. Every shape is authored in the 100×56 box and is meant to sit
/// inside the dome clip, so the layers may overrun the outline without showing outside it.
/// Each call returns a new element, because a WPF element can have only one parent.
/// </summary>
public static class MochiBody3D
{
    private const string DomePath = MochiCatalog.BodyPath;

    /// <summary>
    /// The body fill: the palette's body colour, lit from the upper left and falling off toward
    /// the lower right, so the flat dome reads as rounded.
    /// </summary>
    public static Brush BodyBrush(MochiPalette palette, MochiColors colors)
    {
        Color body = Parse(colors.Body);
        // A dark body gets a stronger lift, a light body a stronger fall-off, so both stay visible.
        double lift = palette == MochiPalette.Black ? 0.16 : 0.06;
        double drop = palette == MochiPalette.Black ? 0.10 : 0.12;
        var brush = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = new Point(40, 18),
            GradientOrigin = new Point(36, 14),
            RadiusX = 62,
            RadiusY = 48,
            GradientStops =
            {
                new GradientStop(Mix(body, Colors.White, lift), 0.0),
                new GradientStop(body, 0.55),
                new GradientStop(Mix(body, Colors.Black, drop), 1.0),
            },
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>A broad, soft sheen on the upper left of the dome.</summary>
    public static Path CreateHighlight()
    {
        var fill = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF), 0.0),
                new GradientStop(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF), 0.6),
                new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 1.0),
            },
        };
        fill.Freeze();
        return Shape(new EllipseGeometry(new Point(38, 19), 20, 11), fill);
    }

    /// <summary>A small, sharp specular spot inside the highlight.</summary>
    public static Path CreateGlint()
    {
        var fill = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0xB0, 0xFF, 0xFF, 0xFF), 0.0),
                new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 1.0),
            },
        };
        fill.Freeze();
        var glint = Shape(new EllipseGeometry(new Point(31, 15), 4.5, 2.6), fill);
        // Tilted along the curve of the dome.
        glint.RenderTransform = new RotateTransform(-28, 31, 15);
        return glint;
    }

    /// <summary>
    /// Darkens the dome toward its edges and floor (ambient occlusion). Callers read its Fill when
    /// the palette changes.
    /// </summary>
    public static Path CreateVignette(MochiPalette palette)
    {
        byte edge = palette == MochiPalette.Black ? (byte)0x66 : (byte)0x30;
        var fill = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = new Point(50, 26),
            GradientOrigin = new Point(46, 20),
            RadiusX = 42,
            RadiusY = 34,
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0x00, 0, 0, 0), 0.0),
                new GradientStop(Color.FromArgb(0x00, 0, 0, 0), 0.62),
                new GradientStop(Color.FromArgb(edge, 0, 0, 0), 1.0),
            },
        };
        fill.Freeze();
        return Shape(Geometry.Parse(DomePath), fill);
    }

    /// <summary>
    /// A light stroke along the dome's outline, strongest on the top edge. Only its inner half
    /// shows inside the clip. Callers read its Stroke and set its Opacity.
    /// </summary>
    public static Path CreateRimLight(MochiPalette palette)
    {
        // The cream body is already light, so its rim is a warm tone rather than white.
        Color light = palette == MochiPalette.Black ? Colors.White : Color.FromRgb(0xFF, 0xF4, 0xDC);
        var stroke = new LinearGradientBrush
        {
            StartPoint = new Point(0.5, 0),
            EndPoint = new Point(0.5, 1),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0xFF, light.R, light.G, light.B), 0.0),
                new GradientStop(Color.FromArgb(0x80, light.R, light.G, light.B), 0.45),
                new GradientStop(Color.FromArgb(0x00, light.R, light.G, light.B), 1.0),
            },
        };
        stroke.Freeze();
        var rim = Shape(Geometry.Parse(DomePath), null);
        rim.Stroke = stroke;
        rim.StrokeThickness = 3;
        return rim;
    }

    /// <summary>The rim opacity for renderers that do not animate it (the cursor-lit face does).</summary>
    public static double StaticRimOpacity(MochiPalette palette) => palette == MochiPalette.Black ? 0.32 : 0.22;

    private static Path Shape(Geometry data, Brush? fill) => new()
    {
        Data = data,
        Fill = fill,
        IsHitTestVisible = false,
    };

    private static Color Parse(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private static Color Mix(Color from, Color to, double amount) => Color.FromRgb(
        (byte)Math.Round(from.R + ((to.R - from.R) * amount)),
        (byte)Math.Round(from.G + ((to.G - from.G) * amount)),
        (byte)Math.Round(from.B + ((to.B - from.B) * amount)));
}
