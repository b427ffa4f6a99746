/*
 * Defines the target shapes the island animates between, with IslandMorph springing toward them.
 * Each shape is a width, height, corner radius, flare, two content opacities, a robot scale and a
 * surface opacity. Compact states list their values directly, while every expanded page goes
 * through Page, which fixes the expanded radius and flare and sets all four visibility values to
 * 1.
 */
namespace DynamicIsland.Core.Animation;

public readonly record struct IslandGeometry(
    double Width,
    double Height,
    double CornerRadius,
    double Flare,
    double CompactOpacity,
    double ExpandedOpacity,
    double RobotScale,
    double SurfaceOpacity)
{
    public static IslandGeometry Idle => new(150, NotchShape.CompactHeight, NotchShape.CompactRadius, NotchShape.CompactFlare, 0, 0, 1, 1);
    /// <summary>
    /// Clock differs from Idle only by showing the compact layer.
    /// </summary>
    public static IslandGeometry Clock => Idle with { CompactOpacity = 1 };
    public static IslandGeometry Alert => new(310, 60, 19, 13, 1, 0, 1, 1);
    /// <summary>
    /// MediaCompact is the only compact shape here with RobotScale 0.
    /// </summary>
    public static IslandGeometry MediaCompact => new(348, 66, 20.3, 14.2, 1, 0, 0, 1);
    public static IslandGeometry Music => Page(420, 226);
    public static IslandGeometry Lyrics => Page(520, 226);
    public static IslandGeometry ChatAi => Page(480, 386);
    public static IslandGeometry Clipboard => Page(480, 298);
    public static IslandGeometry Teleprompter => Page(480, 342);
    public static IslandGeometry Controls => Page(480, 278);
    public static IslandGeometry Devices => Page(480, 320);
    public static IslandGeometry Notifications => Page(480, 352);
    public static IslandGeometry Settings => Page(480, 484);
    public static IslandGeometry TextPanel => Page(480, 286);
    /// <summary>
    /// Hidden keeps Idle's size, radius and flare but zeroes all three opacities and the robot
    /// scale.
    /// </summary>
    public static IslandGeometry Hidden => Idle with { CompactOpacity = 0, ExpandedOpacity = 0, RobotScale = 0, SurfaceOpacity = 0 };

    private static IslandGeometry Page(double width, double height) =>
        new(width, height, NotchShape.ExpandedRadius, NotchShape.ExpandedFlare, 1, 1, 1, 1);
}
