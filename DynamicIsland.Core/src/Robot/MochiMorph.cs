/*
 * Interpolates eye and mouth shapes between two poses for a progress value clamped to 0..1. Eyes
 * of the same kind blend segment by segment and point by point, with size interpolated; eyes of
 * different kinds either cross-fade as opacity layers or switch at the midpoint. A mouth counts as
 * a circle when it is two points, a centre and [radius, 0] with a positive radius. A missing
 * mouth, or a circle meeting a non-circle, shrinks out and grows in instead of blending
 * point-wise. Results are built as new arrays.
 */
using System;
using System.Collections.Generic;

namespace DynamicIsland.Core.Robot;

public static class MochiMorph
{
    /// <summary>
    /// One eye drawn at the given opacity; BlendLayers returns one or two of these.
    /// </summary>
    public readonly record struct EyeLayer(MochiEye Eye, double Opacity);

    public static IReadOnlyList<EyeLayer> BlendLayers(
        MochiEye from, MochiEye to, double progress)
    {
        // Out-of-range progress is pinned, so 1.3 behaves as 1.0 and -0.2 as 0.0.
        double clamped = Math.Clamp(progress, 0.0, 1.0);
        if (from.Kind == to.Kind)
        {
            // Same motif: blend the shape rather than flickering different
            // primitives at each other.
            var shape = new MochiEye(from.Kind,
                BlendSegments(from.Segments, to.Segments, clamped),
                Lerp(from.Size, to.Size, clamped));
            return new[] { new EyeLayer(shape, 1.0) };
        }

        // Unlike kinds cross-fade.
        var layers = new List<EyeLayer>(2);
        // At 0.3 this gives `from` at opacity 0.7 plus `to` at 0.3; at exactly 0 or 1 only one
        // layer is returned, so no fully transparent layer is drawn.
        if (clamped < 1.0) layers.Add(new(from, 1.0 - clamped));
        if (clamped > 0.0) layers.Add(new(to, clamped));
        return layers;
    }

    public static MochiEye Blend(MochiEye from, MochiEye to, double progress)
    {
        double clamped = Math.Clamp(progress, 0.0, 1.0);
        // No cross-fade here: progress 0.5 already returns `to`.
        if (from.Kind != to.Kind) return clamped < 0.5 ? from : to;
        return new MochiEye(from.Kind,
            BlendSegments(from.Segments, to.Segments, clamped),
            Lerp(from.Size, to.Size, clamped));
    }

    /// <summary>
    /// A circular mouth is [center, [radius, 0]]. Blending it point-wise with a
    /// non-circular mouth would distort the radius vector, so unlike shapes
    /// shrink out and grow in around the midpoint instead.
    /// </summary>
    public static IReadOnlyList<double[]>? BlendMouth(
        IReadOnlyList<double[]>? from, IReadOnlyList<double[]>? to, double progress)
    {
        double clamped = Math.Clamp(progress, 0.0, 1.0);
        if (from is null && to is null) return null;
        // A mouth appearing from nothing grows from scale 0; one that disappears shrinks from
        // scale 1.
        if (from is null) return ScaleMouth(to!, clamped);
        if (to is null) return ScaleMouth(from, 1.0 - clamped);

        bool fromCircle = IsCircleMouth(from);
        bool toCircle = IsCircleMouth(to);
        // At 0.25 `from` is drawn at scale 0.75, and at 0.75 `to` is drawn at 0.75, so the swap
        // happens when both are at half size.
        if (fromCircle != toCircle)
            return clamped < 0.5
                ? ScaleMouth(from, 1.0 - clamped)
                : ScaleMouth(to, clamped);

        return BlendSegment(from, to, clamped);
    }

    private static IReadOnlyList<double[]> ScaleMouth(
        IReadOnlyList<double[]> mouth, double scale)
    {
        // A circle keeps its centre and scales only the radius, so radius 4 at scale 0.5 becomes
        // 2.
        if (!IsCircleMouth(mouth)) return ScaleSegment(mouth, scale);
        return new[]
        {
            new[] { mouth[0][0], mouth[0][1] },
            new[] { mouth[1][0] * scale, 0.0 }
        };
    }

    private static bool IsCircleMouth(IReadOnlyList<double[]> mouth)
        => mouth.Count == 2 && mouth[1].Length == 2
        && mouth[1][1] == 0 && mouth[1][0] > 0;

    public static double BlendThickness(double from, double to, double progress)
        => Lerp(from, to, Math.Clamp(progress, 0.0, 1.0));

    private static IReadOnlyList<IReadOnlyList<double[]>>
        BlendSegments(IReadOnlyList<IReadOnlyList<double[]>> from,
                      IReadOnlyList<IReadOnlyList<double[]>> to, double t)
    {
        // Two lone points are interpolated on x and y only, giving a two-coordinate point.
        if (from.Count == 1 && from[0].Count == 1 &&
            to.Count == 1 && to[0].Count == 1)
        {
            var fromPoint = from[0][0]; var toPoint = to[0][0];
            return new[]
            {
                new[] { new[] { Lerp(fromPoint[0], toPoint[0], t), Lerp(fromPoint[1], toPoint[1], t) } }
            };
        }

        int fromCount = from.Count;
        int toCount = to.Count;
        int count = Math.Max(fromCount, toCount);
        var result = new List<IReadOnlyList<double[]>>(count);
        for (int i = 0; i < count; i++)
        {
            // Extra segments shrink out or grow in while keeping their
            // shape. Never force the two motifs into the same topology.
            bool hasFrom = i < fromCount;
            bool hasTo = i < toCount;
            if (hasFrom && hasTo)
            {
                result.Add(BlendSegment(from[i], to[i], t));
            }
            else
            {
                // With three `from` segments and one `to` segment at t 0.4, segments 1 and 2 are
                // drawn at scale 0.6.
                var segment = hasFrom ? from[i] : to[i];
                double scale = hasFrom ? 1.0 - t : t;
                result.Add(ScaleSegment(segment, scale));
            }
        }
        return result;
    }

    private static IReadOnlyList<double[]> BlendSegment(
        IReadOnlyList<double[]> from, IReadOnlyList<double[]> to, double t)
    {
        int count = Math.Max(from.Count, to.Count);
        var result = new double[count][];
        for (int i = 0; i < count; i++)
        {
            // The shorter segment repeats its last point, so two points against four pair indices
            // 2 and 3 with from[1].
            var fromPoint = from[Math.Min(i, from.Count - 1)];
            var toPoint = to[Math.Min(i, to.Count - 1)];
            int width = Math.Max(fromPoint.Length, toPoint.Length);
            double[] point = new double[width];

            for (int axis = 0; axis < width; axis++)
            {
                // An axis missing from one point reuses that point's last coordinate.
                double fromValue = axis < fromPoint.Length ? fromPoint[axis] : fromPoint[^1];
                double toValue = axis < toPoint.Length ? toPoint[axis] : toPoint[^1];
                point[axis] = Lerp(fromValue, toValue, t);
            }

            result[i] = point;
        }
        return result;
    }

    // Scale around the centroid of the segment's own points.
    private static IReadOnlyList<double[]> ScaleSegment(
        IReadOnlyList<double[]> segment, double scale)
    {
        if (segment.Count == 0) return segment;
        double cx = 0, cy = 0;
        // Only the first two coordinates are used, so scaled points are always two-dimensional.
        foreach (var point in segment) { cx += point[0]; cy += point[1]; }
        cx /= segment.Count; cy /= segment.Count;

        var result = new double[segment.Count][];
        for (int i = 0; i < segment.Count; i++)
        {
            var point = segment[i];
            result[i] = new[]
            {
                cx + (point[0] - cx) * scale,
                cy + (point[1] - cy) * scale
            };
        }
        return result;
    }

    /// <summary>
    /// t 0 gives a and t 1 gives b; the callers clamp t first.
    /// </summary>
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;
}
