using System.Collections.Generic;

namespace DynamicIsland.Core.Robot;

/// <summary>
/// Fixed art (body path, palette) and the eyes + whole-body + mouth motion <see cref="MochiMood"/>
/// drives, authored on a 100 × 56 box.
/// </summary>
public static class MochiCatalog
{
    /// The head dome, in box space: arch top, straight walls, flat bottom, rounded corners.
    public const string BodyPath =
        "M22 54Q16 54 16 48L16 32C16 15 32 6 50 6C68 6 84 15 84 32L84 48Q84 54 78 54Z";

    /// The right-side shade forming the block's gradient.
    public const string ShadePath = "M58 0L100 0L100 56L68 56Z";

    /// One shared contour pen width.
    public const double OutlineThickness = 3.5;

    /// Logical box the eye and mouth geometry are authored in.
    public const double CanvasWidth = 100;
    /// <summary>
    /// 56 / 100 gives AspectRatio = 0.56, so a face drawn 200 wide stands 112 tall; the eye and
    /// mouth coordinates only line up with the body path at this ratio.
    /// </summary>
    public const double CanvasHeight = 56;

    /// Kept for callers that still ask for a single edge — the box's width.
    public const double CanvasSize = CanvasWidth;

    /// Height / width of the box.
    public const double AspectRatio = CanvasHeight / CanvasWidth;

    /// The authored spec for a mood.
    public static MochiMoodSpec For(MochiMood mood) => mood switch
    {
        MochiMood.Happy => Spec(Shaped(EyeShape.Curve, 4, Curve(33, 31, 40, 22, 47, 31)),
            Shaped(EyeShape.Curve, 4, Curve(53, 31, 60, 22, 67, 31)), MochiMotion.None),
        MochiMood.Blink => Spec(Shaped(EyeShape.Curve, 4, Curve(33, 31, 40, 22, 47, 31)),
            Shaped(EyeShape.Line, 4, Line(53.5, 27, 66.5, 27)), MochiMotion.None),
        MochiMood.Laugh => Spec(Shaped(EyeShape.Curve, 4, Curve(33, 31, 40, 22, 47, 31)),
            Shaped(EyeShape.Curve, 4, Curve(53, 31, 60, 22, 67, 31)), MochiMotion.Shake,
            mouth: Curve(36, 38, 50, 50, 64, 38)),
        MochiMood.Surprised => Spec(Dot(3.1, 40, 27), Dot(3.1, 60, 27),
            MochiMotion.None, Circle(50, 41.6, 3.2), mouthThickness: 4),
        MochiMood.Thinking => Spec(Dot(3, 42.5, 26), Dot(3, 62.5, 26),
            MochiMotion.None, Line(44, 43.5, 56, 41), mouthThickness: 3.6),
        MochiMood.Angry => Spec(Shaped(EyeShape.Line, 4, Line(33.5, 23, 46, 29.5)),
            Shaped(EyeShape.Line, 4, Line(66.5, 23, 54, 29.5)), MochiMotion.Jitter,
            mouth: Line(43, 43, 57, 43), mouthThickness: 3.8),
        MochiMood.Sad => Spec(Shaped(EyeShape.Line, 4, Line(34, 24.5, 46, 29)),
            Shaped(EyeShape.Line, 4, Line(66, 24.5, 54, 29)), MochiMotion.None,
            mouth: Curve(40, 45.5, 50, 39.5, 60, 45.5)),
        MochiMood.Love => Spec(Heart(40, 26), Heart(60, 26),
            MochiMotion.Pulse, Curve(40, 39, 50, 46.5, 60, 39), mouthThickness: 4),
        MochiMood.Excited => Spec(
            Shaped(EyeShape.Polyline, 4, Polyline(33, 21, 45, 27, 33, 33)),
            Shaped(EyeShape.Polyline, 4, Polyline(67, 21, 55, 27, 67, 33)),
            MochiMotion.Shake, mouth: Curve(37, 38, 50, 49, 63, 38)),
        MochiMood.Sleepy => Spec(Shaped(EyeShape.Curve, 4, Curve(33, 26, 40, 31.5, 47, 26)),
            Shaped(EyeShape.Curve, 4, Curve(53, 26, 60, 31.5, 67, 26)), MochiMotion.Sway),
        _ => For(MochiMood.Happy),
    };

    /// Whether the mood draws a mouth.
    public static bool HasMouth(MochiMood mood) => For(mood).Mouth is not null;

    /// A short Indonesian label for the gallery caption.
    public static string LabelOf(MochiMood mood) => mood switch
    {
        MochiMood.Happy => "Senang",
        MochiMood.Blink => "Kedip",
        MochiMood.Laugh => "Tertawa",
        MochiMood.Surprised => "Terkejut",
        MochiMood.Thinking => "Berpikir",
        MochiMood.Angry => "Kesal",
        MochiMood.Sad => "Sedih",
        MochiMood.Love => "Cinta",
        MochiMood.Excited => "Semangat",
        MochiMood.Sleepy => "Tidur",
        _ => mood.ToString(),
    };

    // ---- part builders ----------------------------------------------------

    private static MochiMoodSpec Spec(
        MochiEye left, MochiEye right, MochiMotion motion,
        IReadOnlyList<double[]>? mouth = null, double mouthThickness = 4)
        => new(left, right, motion, 4, mouth, mouthThickness);

    /// A thick, rounded-ended line eye.
    private static MochiEye Stroke(double thickness, params IReadOnlyList<double[]>[] segments)
        => new(EyeShape.Line, segments, thickness);

    /// <summary>
    /// Unlike Stroke, the caller picks the shape, so one thickness value can feed Line, Curve or
    /// Polyline eyes. Each segments argument becomes one separate stroke of the eye.
    /// </summary>
    private static MochiEye Shaped(EyeShape shape, double thickness, params IReadOnlyList<double[]>[] segments)
        => new(shape, segments, thickness);

    /// A filled dot eye.
    private static MochiEye Dot(double radius, double cx, double cy)
        => new(EyeShape.Circle, new[] { One(cx, cy) }, radius);

    /// A heart eye; <paramref name="cx"/>/<paramref name="cy"/> is its centre.
    private static MochiEye Heart(double cx, double cy)
        => new(EyeShape.Heart, new[] { One(cx, cy) }, 1);

    /// <summary>
    /// A two-point stroke from (x1, y1) to (x2, y2). Blink and the brow-like Angry and Sad eyes are
    /// built this way, with the two ends at different heights to make the tilt.
    /// </summary>
    private static IReadOnlyList<double[]> Line(double x1, double y1, double x2, double y2) => new[] { Pt(x1, y1), Pt(x2, y2) };

    /// <summary>
    /// Three points drawn in order as one joined run. The Excited eyes mirror each other: left
    /// points right (33 → 45 → 33), right points left (67 → 55 → 67).
    /// </summary>
    private static IReadOnlyList<double[]> Polyline(double x1, double y1, double x2, double y2, double x3, double y3)
        => new[] { Pt(x1, y1), Pt(x2, y2), Pt(x3, y3) };

    /// A three-point stroke `start → control → end`.
    private static IReadOnlyList<double[]> Curve(double x1, double y1, double cx, double cy, double x2, double y2)
        => new[] { Pt(x1, y1), Pt(cx, cy), Pt(x2, y2) };

    /// A closed ring centred on `(cx, cy)` as a center + radius pair.
    private static IReadOnlyList<double[]> Circle(double cx, double cy, double radius)
        => new[] { Pt(cx, cy), Pt(radius, 0) };

    /// A single anchor point.
    private static IReadOnlyList<double[]> One(double x, double y) => new[] { Pt(x, y) };

    /// <summary>
    /// Every point is a fresh two-element array [x, y]. Circle reuses this slot to hold (radius,
    /// 0), so the second point is only a coordinate for the other builders.
    /// </summary>
    private static double[] Pt(double x, double y) => new[] { x, y };
}
