/*
 * Builds a scalable WPF portrait of Mochi for a chosen mood and palette. Create and CreateLive
 * both call Build, which stacks body paths, shading effects and an outline on a root canvas
 * clipped to the body shape, then adds a separate face canvas holding the eyes and mouth on top.
 * CreateLive hands that face canvas the same TranslateTransform a MochiPortraitView owns, so later
 * Look calls move only the face while the body stays still. Colors arrive as hex strings and
 * become frozen solid brushes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DynamicIsland.Core.Robot;

namespace DynamicIsland.App.Views;

/// <summary>
/// Panel'in resmi Mochi'si (MochiCatalog ifadeleri + MochiColors paleti).
/// </summary>
public static class MochiPortrait
{
    /// <summary>Resmi Mochi UIElement'i (ölçeklenebilir); mood + palet seçilebilir.</summary>
    public static UIElement Create(MochiMood mood = default, MochiPalette palette = default, double width = 70)
    {
        // The box height is the width times the catalog aspect ratio; for example, width 70 with a
        // ratio of 1.2 gives a 70 by 84 box, and Uniform stretch scales the canvas to fit it.
        return new Viewbox { Child = Build(mood, palette).Root, Width = width, Height = width * MochiCatalog.AspectRatio, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>Yaşayan+bakan sürüm: bakış '<see cref="MochiPortraitView.Look"/>' ile göz/ağız katmanını kaydırır; gövde sabittir.</summary>
    public static MochiPortraitView CreateLive(MochiMood mood = default, MochiPalette palette = default, double width = 70)
    {
        var parts = Build(mood, palette);
        var stage = new Viewbox { Child = parts.Root, Width = width, Height = width * MochiCatalog.AspectRatio, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var live = new MochiPortraitView(stage);
        // Look changes this same transform instance, so the face moves without being rebuilt, and
        // the body in the root canvas is left alone.
        parts.Eyes.RenderTransform = live.Shift;  // yüz bakışla birlikte kayar; gövde sabit
        return live;
    }

    /// <summary>
    /// The face canvas is returned apart from the root so CreateLive can put a transform on it
    /// alone.
    /// </summary>
    private static (Canvas Root, Canvas Eyes) Build(MochiMood mood, MochiPalette palette)
    {
        var colors = MochiColors.For(palette);
        var spec = MochiCatalog.For(mood);

        // The clip also applies to every child, the face canvas included, so a face shifted past
        // the body edge is cut off.
        var root = new Canvas { Width = MochiCatalog.CanvasWidth, Height = MochiCatalog.CanvasHeight, Clip = Geometry.Parse(MochiCatalog.BodyPath) };
        root.Children.Add(new Path { Data = Geometry.Parse(MochiCatalog.BodyPath), Fill = MochiBody3D.BodyBrush(palette, colors) });
        // Sağ tarafta gölge katı
        root.Children.Add(new Path { Data = Geometry.Parse(MochiCatalog.ShadePath), Fill = Brush(colors.Shade), Opacity = 0.30 });
        // Children draw in the order they are added, so highlight, glint, vignette and rim light
        // each sit over the layers before them.
        root.Children.Add(MochiBody3D.CreateHighlight());
        root.Children.Add(MochiBody3D.CreateGlint());
        root.Children.Add(MochiBody3D.CreateVignette(palette));
        var rim = MochiBody3D.CreateRimLight(palette); rim.Opacity = MochiBody3D.StaticRimOpacity(palette); root.Children.Add(rim);
        // Dış çizgi gövde katmanlarından SONRA çizilir
        root.Children.Add(new Path { Data = Geometry.Parse(MochiCatalog.BodyPath), Fill = null, Stroke = Brush(colors.Outline), StrokeThickness = MochiCatalog.OutlineThickness });

        // The face canvas ignores hit testing, so mouse input passes through to the body below it.
        var eyes = new Canvas { Width = MochiCatalog.CanvasWidth, Height = MochiCatalog.CanvasHeight, IsHitTestVisible = false };
        var brush = Brush(colors.Eyes);
        AddEye(eyes, spec.Left, brush, colors);
        AddEye(eyes, spec.Right, brush, colors);
        // A null mouth in the spec means the mood has no mouth.
        if (spec.Mouth != null) AddMouth(eyes, spec.Mouth, spec.MouthThickness, brush);
        root.Children.Add(eyes);
        return (root, eyes);
    }

    private static void AddEye(Canvas canvas, MochiEye eye, Brush brush, MochiColors colors)
    {
        // Circle and Heart use only the first point of the first segment as a centre, and Size is
        // a radius or scale; every other kind treats Size as stroke thickness and draws each
        // segment as its own path.
        switch (eye.Kind)
        {
            case EyeShape.Circle:
                var dotCenter = eye.Segments[0][0];
                var dot = new Ellipse { Width = eye.Size * 2, Height = eye.Size * 2, Fill = brush };
                // With centre (30,40) and Size 3, the dot is 6 by 6 with its top-left corner at
                // (27,37).
                Canvas.SetLeft(dot, dotCenter[0] - eye.Size); Canvas.SetTop(dot, dotCenter[1] - eye.Size);
                canvas.Children.Add(dot);
                break;
            case EyeShape.Heart:
                var heartCenter = eye.Segments[0][0];
                canvas.Children.Add(CreateHeart(heartCenter[0], heartCenter[1], eye.Size, Brush(colors.Heart)));
                break;
            default:
                foreach (var seg in eye.Segments)
                    canvas.Children.Add(new Path { Data = BuildGeometry(seg, eye.Kind), Stroke = brush, StrokeThickness = eye.Size, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Fill = Brushes.Transparent });
                break;
        }
    }

    private static void AddMouth(Canvas canvas, System.Collections.Generic.IReadOnlyList<double[]> mouth, double thickness, Brush brush)
    {
        // Two points whose second point has a positive x and a y of exactly zero are read as a
        // centre and a radius. For example, [[50,60],[4,0]] draws an 8 by 8 ring at (46,56) with
        // 70% of the given thickness.
        if (mouth.Count == 2 && mouth[1][0] > 0 && mouth[1][1] == 0)   // elips halkası (center, rx)
        {
            var rx = mouth[1][0];
            var ring = new Ellipse { Width = rx * 2, Height = rx * 2, Stroke = brush, StrokeThickness = thickness * 0.7, Fill = Brushes.Transparent };
            Canvas.SetLeft(ring, mouth[0][0] - rx); Canvas.SetTop(ring, mouth[0][1] - rx);
            canvas.Children.Add(ring);
            return;
        }
        // Three or more points make a curved mouth, which BuildGeometry draws from the first three
        // points only; fewer points draw as a polyline.
        var kind = mouth.Count >= 3 ? EyeShape.Curve : EyeShape.Line;
        canvas.Children.Add(new Path { Data = BuildGeometry(mouth, kind), Stroke = brush, StrokeThickness = thickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Fill = Brushes.Transparent });
    }

    private static Geometry BuildGeometry(System.Collections.Generic.IReadOnlyList<double[]> points, EyeShape kind)
    {
        // The figure stays open and unfilled, so only its stroke shows, and at least one point is
        // needed for the start.
        var figure = new PathFigure { StartPoint = new Point(points[0][0], points[0][1]), IsClosed = false, IsFilled = false };
        if (kind == EyeShape.Curve && points.Count >= 3)
        {
            // The second point is the control point and the third is the end, so any later points
            // are ignored.
            figure.Segments.Add(new QuadraticBezierSegment(new Point(points[1][0], points[1][1]), new Point(points[2][0], points[2][1]), true));
        }
        else
        {
            // A single point adds no segments, which leaves an empty stroke.
            for (int i = 1; i < points.Count; i++)
                figure.Segments.Add(new LineSegment(new Point(points[i][0], points[i][1]), true));
        }
        var geo = new PathGeometry();
        geo.Figures.Add(figure);
        return geo;
    }

    /// <summary>
    /// These wrappers let other code in the assembly reuse the same eye and heart builders.
    /// </summary>
    internal static Geometry CreateEyeGeometry(System.Collections.Generic.IReadOnlyList<double[]> points, EyeShape kind) => BuildGeometry(points, kind);
    internal static Path CreateHeartShape(double cx, double cy, double scale, Brush brush) => CreateHeart(cx, cy, scale, brush);

    // Göz kalbi: düz dolgu.
    private static Path CreateHeart(double cx, double cy, double scale, Brush brush)
    {
        var geo = new PathGeometry();
        // The heart starts at its bottom tip, runs two curves up the left lobe, dips in straight
        // lines to the notch at cy - 1.4 × scale, rises to the right lobe, and then mirrors the
        // left curves about cx back to the tip.
        var fig = new PathFigure { StartPoint = new Point(cx, cy + 4.9 * scale), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new BezierSegment(new Point(cx - 1.2 * scale, cy + 2.9 * scale), new Point(cx - 4.4 * scale, cy + 3.7 * scale), new Point(cx - 5.4 * scale, cy + 1.7 * scale), true));
        fig.Segments.Add(new BezierSegment(new Point(cx - 6.3 * scale, cy - 0.2 * scale), new Point(cx - 5.2 * scale, cy - 2.3 * scale), new Point(cx - 3.4 * scale, cy - 4.0 * scale), true));
        fig.Segments.Add(new LineSegment(new Point(cx, cy - 1.4 * scale), true));
        fig.Segments.Add(new LineSegment(new Point(cx + 3.4 * scale, cy - 4.0 * scale), true));
        fig.Segments.Add(new BezierSegment(new Point(cx + 5.2 * scale, cy - 2.3 * scale), new Point(cx + 6.3 * scale, cy - 0.2 * scale), new Point(cx + 5.4 * scale, cy + 1.7 * scale), true));
        fig.Segments.Add(new BezierSegment(new Point(cx + 4.4 * scale, cy + 3.7 * scale), new Point(cx + 1.2 * scale, cy + 2.9 * scale), new Point(cx, cy + 4.9 * scale), true));
        geo.Figures.Add(fig);
        return new Path { Data = geo, Fill = brush };
    }

    private static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush unchangeable, so one instance can be shared by all the eye
        // shapes.
        brush.Freeze();
        return brush;
    }
}

/// <summary>Yaşayan Mochi için yüz yönelim denetleyicisi. Look(x,y) yalnızca göz/ağız katmanını küçük bir shift'le kaydırır — gövde sabittir.</summary>
public sealed class MochiPortraitView
{
    /// <summary>
    /// Look multiplies its inputs by these values; for example, Look(1, -1) moves the face 6.5
    /// units right and 5 up in canvas units, and the inputs are not clamped.
    /// </summary>
    internal const double GazeShiftX = 6.5;
    internal const double GazeShiftY = 5.0;

    private readonly System.Windows.Media.TranslateTransform _shift = new(0, 0);
    internal MochiPortraitView(System.Windows.Controls.Viewbox element) { Element = element; }
    public System.Windows.FrameworkElement Element { get; }
    internal System.Windows.Media.TranslateTransform Shift => _shift;
    internal double ShiftXForVerification => _shift.X;
    public void Look(double x, double y) { _shift.X = x * GazeShiftX; _shift.Y = y * GazeShiftY; }
    public void Reset() => Look(0, 0);
}
