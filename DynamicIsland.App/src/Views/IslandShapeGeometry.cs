using System.Windows;
using System.Windows.Media;
using DynamicIsland.Core.Animation;

namespace DynamicIsland.App.Views;

/// <summary>
/// The island's outline as a WPF <see cref="Geometry"/>. The math lives in Core's
/// <see cref="IslandShapePoints"/>; this only turns its polygon into a frozen path the surface,
/// its clip and the render checks can draw.
/// </summary>
public static class IslandShapeGeometry
{
    /// <summary>The width of the body plus the flares on both sides.</summary>
    public static double TotalWidth(double bodyWidth, double flare) => IslandShapePoints.TotalWidth(bodyWidth, flare);

    /// <summary>The closed outline, starting at the top-left of the (flared) shape.</summary>
    public static Geometry Create(double width, double height, double radius, double flare, NotchAttachment attachment)
    {
        IReadOnlyList<IslandShapePoints.Point> points = IslandShapePoints.Create(width, height, radius, flare, attachment);
        var geometry = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (StreamGeometryContext context = geometry.Open())
        {
            context.BeginFigure(new Point(points[0].X, points[0].Y), isFilled: true, isClosed: true);
            for (int i = 1; i < points.Count; i++)
            {
                context.LineTo(new Point(points[i].X, points[i].Y), isStroked: true, isSmoothJoin: true);
            }
        }

        geometry.Freeze();
        return geometry;
    }
}
