/*
 * Builds the notch outline as a list of points, either for an attached notch whose top edge runs
 * along y = 0 with optional concave flares at both ends, or for a floating notch with four rounded
 * corners. Create raises the size to at least one, gets the effective radius, flare and corner
 * exponent from NotchShape, then hands off to one of two private tracers. CreateInset calls Create
 * at a smaller size and returns the offset at which to place the result. Both tracers walk
 * clockwise on screen from the top-left and finish back at their starting point.
 */
namespace DynamicIsland.Core.Animation;

public static class IslandShapePoints
{
    public readonly record struct Point(double X, double Y);

    public readonly record struct InsetShape(IReadOnlyList<Point> Points, double OffsetX, double OffsetY);

    /// <summary>
    /// Points per quarter-turn curve; a higher value smooths corners and flares but adds vertices.
    /// </summary>
    private const int SegmentsPerCorner = 10;

    public static IReadOnlyList<Point> Create(double width, double height, double radius, double flare, NotchAttachment attachment = NotchAttachment.Attached)
    {
        // Raising sizes to one means the radius and flare clamps below never see zero or a
        // negative size.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        var r = NotchShape.EffectiveRadius(width, height, radius, attachment);
        // Only an attached notch gets a flare; the floating branch below never uses f.
        var f = attachment == NotchAttachment.Attached ? NotchShape.EffectiveFlare(width, height, flare) : 0;
        if (attachment == NotchAttachment.Floating)
        {
            return CreateFloating(width, height, r, NotchShape.FloatingSmoothingFor(width, height, r));
        }

        return CreateAttached(width, height, r, f);
    }

    /// <summary>
    /// An attached notch is shrunk by one inset in each dimension rather than two and offset in X
    /// alone, because its top edge stays flush with the screen. A floating notch is shrunk on every
    /// side and offset in both axes.
    /// </summary>
    public static InsetShape CreateInset(double width, double height, double radius, double flare, NotchAttachment attachment, double inset)
    {
        inset = Math.Max(0, inset);
        if (attachment == NotchAttachment.Floating)
        {
            return new InsetShape(Create(width - 2 * inset, height - 2 * inset, radius, flare, attachment), inset, inset);
        }

        // Worked example: with inset 4 and a flare below its cap, the body narrows by 4 and each
        // flare by 2, so the total width drops by 8 and an X offset of 4 keeps the shape centered.
        return new InsetShape(Create(width - inset, height - inset, radius, Math.Max(0, flare - inset / 2), attachment), inset, 0);
    }

    public static double TotalWidth(double bodyWidth, double flare) => Math.Max(1, bodyWidth + 2 * Math.Max(0, flare));

    private static List<Point> CreateAttached(double width, double height, double r, double f)
    {
        var pts = new List<Point>();
        // Flares sit outside the body, so the body spans f to totalW - f; width 200 and flare 10
        // give totalW 220 and a body from 10 to 210.
        var totalW = TotalWidth(width, f);
        var bodyRight = totalW - f;
        var bodyLeft = f;
        var bottom = height;
        void Add(double x, double y) => pts.Add(new Point(x, y));

        Add(0, 0);
        Add(totalW, 0);

        if (f > 0)
        {
            for (var i = 1; i <= SegmentsPerCorner; i++)
            {
                // Angles from -π/2 to -π around (totalW, f) curve the right flare inward from the
                // top-right point down to (bodyRight, f).
                var a = -Math.PI / 2 - Math.PI / 2 * i / SegmentsPerCorner;
                Add(totalW + f * Math.Cos(a), f + f * Math.Sin(a));
            }
        }

        if (r > 0)
        {
            Add(bodyRight, bottom - r);
            for (var i = 1; i <= SegmentsPerCorner; i++)
            {
                var a = Math.PI / 2 * i / SegmentsPerCorner;
                // Component with k = 2 takes square roots, so x⁴ + y⁴ = 1 relative to the corner's
                // centre: a squircle flatter at its sides than a quarter circle, ending at
                // (bodyRight - r, bottom).
                Add(bodyRight - r + r * NotchShape.Component(Math.Cos(a), NotchShape.Squircle), bottom - r + r * NotchShape.Component(Math.Sin(a), NotchShape.Squircle));
            }

            // The angle runs backwards so the bottom-left corner is traced from the bottom edge up
            // to (bodyLeft, bottom - r), keeping the points in outline order.
            for (var i = SegmentsPerCorner - 1; i >= 0; i--)
            {
                var a = Math.PI / 2 * i / SegmentsPerCorner;
                Add(bodyLeft + r - r * NotchShape.Component(Math.Cos(a), NotchShape.Squircle), bottom - r + r * NotchShape.Component(Math.Sin(a), NotchShape.Squircle));
            }
        }
        else
        {
            Add(bodyRight, bottom);
            Add(bodyLeft, bottom);
        }

        if (f > 0)
        {
            Add(bodyLeft, f);
            for (var i = 1; i <= SegmentsPerCorner; i++)
            {
                // Angles 0 to -π/2 around (0, f) take the left flare from (f, f) up to (0, 0),
                // ending on the first point.
                var a = -(Math.PI / 2 * i / SegmentsPerCorner);
                Add(f * Math.Cos(a), f + f * Math.Sin(a));
            }
        }
        else
        {
            // Without a flare the start point is repeated, so both branches end at (0, 0).
            Add(0, 0);
        }

        return pts;
    }

    /// <summary>
    /// k comes from FloatingSmoothingFor: 2 gives squircle corners, 1 gives circular arcs, and
    /// values between give shapes in between.
    /// </summary>
    private static List<Point> CreateFloating(double width, double height, double r, double k)
    {
        var pts = new List<Point>();
        var right = width;
        var bottom = height;
        void Add(double x, double y) => pts.Add(new Point(x, y));

        // Each straight edge starts with an explicit point; the last corner loop ends at about (r,
        // 0), back at this first point.
        Add(r, 0);
        Add(right - r, 0);
        for (var i = 1; i <= SegmentsPerCorner; i++)
        {
            var a = Math.PI / 2 * i / SegmentsPerCorner;
            Add(right - r + r * NotchShape.Component(Math.Sin(a), k), r - r * NotchShape.Component(Math.Cos(a), k));
        }

        Add(right, bottom - r);
        for (var i = 1; i <= SegmentsPerCorner; i++)
        {
            var a = Math.PI / 2 * i / SegmentsPerCorner;
            Add(right - r + r * NotchShape.Component(Math.Cos(a), k), bottom - r + r * NotchShape.Component(Math.Sin(a), k));
        }

        Add(r, bottom);
        for (var i = 1; i <= SegmentsPerCorner; i++)
        {
            var a = Math.PI / 2 * i / SegmentsPerCorner;
            Add(r - r * NotchShape.Component(Math.Sin(a), k), bottom - r + r * NotchShape.Component(Math.Cos(a), k));
        }

        Add(0, r);
        for (var i = 1; i <= SegmentsPerCorner; i++)
        {
            var a = Math.PI / 2 * i / SegmentsPerCorner;
            Add(r - r * NotchShape.Component(Math.Cos(a), k), r - r * NotchShape.Component(Math.Sin(a), k));
        }

        return pts;
    }
}
