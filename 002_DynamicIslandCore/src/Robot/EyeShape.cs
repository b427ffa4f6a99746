namespace DynamicIsland.Core.Robot;

/// <summary>
/// This enum only names the eye outlines; how each one is drawn isn't defined here.
/// </summary>
public enum EyeShape
{
    Line,
    Polyline,
    Curve,
    Circle,
    Heart,
}
