using System;
using System.Linq;
using DynamicIsland.Core.Animation;

namespace DynamicIsland.Core.Robot;

/// <summary>
/// Where Mochi is looking, as a normalized pair of axes: each is −1…1, where zero is dead
/// ahead, +1 is as far as Mochi can look down or to the right, and −1 is the same up or to the left.
/// </summary>
/// <remarks>
/// A gaze value is carried by both events and UI hosts optimistically, so a bad one — non-finite,
/// or outside ±1 — would jerk the eyes far off and take the settle animation with it. Every mutation
/// endpoint therefore clamps its result.
/// </remarks>
public sealed class MochiGaze
{
    // The eye spring's resting tolerance — a fraction of a pixel of eye position once scaled
    // to the avatar.
    private const double RestEpsilon = 0.004;

    // Horizontal axis, normalized -1..1.
    private readonly SpringValue _x = new(0)
    {
        Epsilon = RestEpsilon,
    };

    /// <summary>Vertical axis, normalized -1..1.</summary>
    private readonly SpringValue _y = new(0)
    {
        Epsilon = RestEpsilon,
    };

    /// <summary>
    /// The horizontal axis.
    /// </summary>
    public double X => ClampAxis(_x.Value);

    /// <summary>The vertical axis.</summary>
    public double Y => ClampAxis(_y.Value);

    /// <summary>
    /// Whether both axes have settled to rest.
    /// </summary>
    public bool IsAtRest => _x.IsAtRest && _y.IsAtRest;

    /// <summary>
    /// Recentres both axes without animating.
    /// </summary>
    public void Reset()
    {
        // SnapTo skips the spring, so nothing is left to animate and IsAtRest should report true
        // straight away.
        _x.SnapTo(0);
        _y.SnapTo(0);
    }

    /// <summary>
    /// Moves both eyes one frame toward the target. The target is clamped to the normalized range
    /// first.
    /// </summary>
    public void Step(double deltaSeconds, double targetX, double targetY)
    {
        // Both targets are set before either axis steps, so the two axes chase the same frame's
        // target. A NaN target is turned into 0 here, so the eyes drift back to centre rather than
        // the spring being poisoned.
        _x.SetTarget(AxisTarget(targetX));
        _y.SetTarget(AxisTarget(targetY));
        // Both axes share the same Follow options (420, 25), so a diagonal glance moves both axes
        // with the same spring response.
        _x.Step(deltaSeconds, Follow);
        _y.Step(deltaSeconds, Follow);
    }

    /// <summary>
    /// Sets the gaze immediately, skipping the spring.
    /// </summary>
    public void Snap(double x, double y)
    {
        // Snapped values pass through the same clamp as Step targets, so Snap(5, NaN) lands at (1,
        // 0).
        _x.SnapTo(AxisTarget(x));
        _y.SnapTo(AxisTarget(y));
    }

    /// <summary>
    /// Converts a world-space offset from Mochi to a target gaze across the normalized range.
    /// </summary>
    public static (double X, double Y) Direction(double deltaX, double deltaY, double reachX, double reachY)
        => (Axis(deltaX, reachX), Axis(deltaY, reachY));

    /// <summary>One axis as a fraction of <paramref name="reach"/>, clamped to ±1.</summary>
    private static double Axis(double delta, double reach)
    {
        // A zero, negative, or non-finite reach has no sensible sign and would divide by ~0 or
        // propagate NaN, so report "no direction" instead.
        if (!double.IsFinite(delta) || !double.IsFinite(reach) || reach <= 0)
        {
            // Zero here means looking dead ahead on this axis, not an error value the caller must
            // handle.
            return 0;
        }

        // Example: a delta of 150 with a reach of 100 gives 1.5, clamped to 1; a delta of −50
        // gives −0.5.
        return Math.Clamp(delta / reach, -1, 1);
    }

    /// <summary>
    /// One axis coerced to the normalized range — non-finite reads as rest.
    /// </summary>
    private static double AxisTarget(double value)
        => double.IsFinite(value) ? Math.Clamp(value, -1, 1) : 0;

    /// <summary>
    /// A stored axis value, coerced to the normalized range on read.
    /// </summary>
    private static double ClampAxis(double value) => AxisTarget(value);

    // The eyes chasing their target.
    private static readonly SpringOptions Follow = new(420, 25);
}
