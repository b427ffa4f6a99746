/*
 * Maps an IslandShape to a preset IslandGeometry and derives variants of the presets: one with the
 * robot scale switched on or off, and one resized by size and density factors. Expanded geometry
 * is returned unscaled.
 */
using DynamicIsland.Core.Animation;

namespace DynamicIsland.Core.State;

public static class IslandGeometryFor
{
    /// <summary>
    /// Compact uses the Alert preset and Expanded uses the Music preset. Any shape not listed falls
    /// back to Idle.
    /// </summary>
    public static IslandGeometry Shape(IslandShape shape) => shape switch
    {
        IslandShape.Hidden => IslandGeometry.Hidden,
        IslandShape.Idle => IslandGeometry.Idle,
        IslandShape.Compact => IslandGeometry.Alert,
        IslandShape.Expanded => IslandGeometry.Music,
        _ => IslandGeometry.Idle,
    };

    public static IslandGeometry CompactWith(bool robotEnabled)
    {
        // IslandGeometry is copied with the new scale; with robot disabled its scale is 0.
        return IslandGeometry.Idle with { RobotScale = robotEnabled ? 1 : 0 };
    }

    public static IslandGeometry ClockWith(bool robotEnabled)
    {
        return IslandGeometry.Clock with { RobotScale = robotEnabled ? 1 : 0 };
    }

    public static IslandGeometry ScaledForShape(IslandGeometry geometry, IslandShape shape, double sizeScale, double densityWidthScale)
    {
        if (shape == IslandShape.Expanded)
        {
            return geometry;
        }

        // Density only widens; height follows sizeScale alone. NaN, infinite or non-positive
        // scales count as 1, e.g. 1.2 and 0.9 give width 1.08 and height 1.2.
        var widthFactor = Sanitize(sizeScale) * Sanitize(densityWidthScale);
        var heightFactor = Sanitize(sizeScale);
        // If both factors are within 0.0001 of 1, the input is returned untouched instead of being
        // rounded.
        if (Math.Abs(widthFactor - 1) < 0.0001 && Math.Abs(heightFactor - 1) < 0.0001)
        {
            return geometry;
        }

        // Sizes round to one decimal and are floored at 1. For example, width 200 at factor 1.08
        // gives 216.0, while 0.4 gives 0.432, which rounds to 0.4 and is raised to 1.
        return geometry with
        {
            Width = Math.Max(1, Math.Round(geometry.Width * widthFactor, 1)),
            Height = Math.Max(1, Math.Round(geometry.Height * heightFactor, 1)),
        };
    }

    private static double Sanitize(double scale) => double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0 ? 1 : scale;
}
