namespace DynamicIsland.Core.Animation;

/// <summary>
/// The shapes drawn while the pill is torn off the notch: the blob left behind at the notch and
/// the stretchy neck joining it to the free pill. The neck thins as the tear progresses, snaps
/// into two stubs and is gone once fully torn. Pure geometry, so the App only draws the points.
/// </summary>
public static class GooBridge
{
    /// <summary>Progress at which the single neck snaps into two stubs.</summary>
    private const double SnapAt = 0.6;

    /// <summary>Samples along each side of an outline.</summary>
    private const int Samples = 12;

    /// <summary>The blob left at the notch: the idle size at progress 0, shrinking to nothing at 1.</summary>
    public static (double Width, double Height) Residue(double idleWidth, double idleHeight, double tearProgress)
    {
        var keep = 1 - Math.Clamp(tearProgress, 0, 1);
        return (idleWidth * keep, idleHeight * keep);
    }

    /// <summary>
    /// Closed outlines (window-local points) for the neck between the residue's bottom and the
    /// pill's top: one while joined, two stubs after the snap, none when fully torn or when the
    /// pill does not hang below the residue.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<GooPoint>> Neck(
        double residueBottom,
        double residueCenterX,
        double residueWidth,
        double residueHeight,
        double pillTop,
        double pillCenterX,
        double pillWidth,
        double tearProgress)
    {
        var progress = Math.Clamp(tearProgress, 0, 1);
        var gap = pillTop - residueBottom;
        if (progress >= 1 || gap <= 0)
        {
            return [];
        }

        var topWidth = residueWidth * 0.5;
        var bottomWidth = pillWidth * 0.4 * (1 - progress);
        if (progress < SnapAt)
        {
            // The waist narrows to nothing exactly at the snap.
            var waist = Math.Min(topWidth, bottomWidth) * 0.6 * (1 - progress / SnapAt);
            return [Band(residueCenterX, residueBottom, topWidth, pillCenterX, pillTop, bottomWidth, waist)];
        }

        // After the snap each stub recoils toward its own end, shortening to nothing at progress 1.
        // Stubs taper straight to a point, so they get no waist.
        var reach = 0.5 * (1 - progress) / (1 - SnapAt);
        var outlines = new List<IReadOnlyList<GooPoint>>(2);
        if (residueHeight > 0.5)
        {
            outlines.Add(Band(residueCenterX, residueBottom, topWidth,
                Lerp(residueCenterX, pillCenterX, reach), residueBottom + gap * reach, 0, double.PositiveInfinity));
        }

        outlines.Add(Band(pillCenterX, pillTop, bottomWidth,
            Lerp(pillCenterX, residueCenterX, reach), pillTop - gap * reach, 0, double.PositiveInfinity));
        return outlines;
    }

    /// <summary>
    /// A closed outline from one end (x0, y0, width w0) to the other (x1, y1, w1), pinched to
    /// <paramref name="waist"/> midway (no pinch when the waist is wider than the band), its centre
    /// line easing between the two x positions.
    /// </summary>
    private static IReadOnlyList<GooPoint> Band(double x0, double y0, double w0, double x1, double y1, double w1, double waist)
    {
        var left = new GooPoint[Samples + 1];
        var right = new GooPoint[Samples + 1];
        for (var i = 0; i <= Samples; i++)
        {
            var t = (double)i / Samples;
            var straight = Lerp(w0, w1, t);
            var width = straight - (straight - Math.Min(straight, waist)) * Math.Sin(Math.PI * t);
            var ease = IslandMorph.SmoothStep(0, 1, t);
            var x = Lerp(x0, x1, ease);
            var y = Lerp(y0, y1, t);
            left[i] = new GooPoint(x - width / 2, y);
            right[i] = new GooPoint(x + width / 2, y);
        }

        return [.. left, .. Enumerable.Reverse(right)];
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;
}
