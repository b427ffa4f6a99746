namespace DynamicIsland.Core.Animation;

/// <summary>A 2D point.</summary>
public readonly record struct GooPoint(double X, double Y);
