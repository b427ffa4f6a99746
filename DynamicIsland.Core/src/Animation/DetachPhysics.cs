namespace DynamicIsland.Core.Animation;

/// <summary>
/// Pure numeric helpers for the drag-to-detach interaction.
/// </summary>
public static class DetachPhysics
{
    /// <summary>Max pointer travel (px) that still counts as a click.</summary>
    public const double ClickSlop = 6.0;

    /// <summary>Release at or past this pull distance → detach.</summary>
    public const double TearDistance = 40.0;

    /// <summary>Rubber band: y = x·L·C / (L + C·x), x = raw pull distance.</summary>
    public const double PullStretch = 90.0; // L
    public const double RubberConstant = 0.55; // C

    /// <summary>Velocity (px/s) past which a release counts as a "fling".</summary>
    public const double FlingSpeed = 300.0;

    /// <summary>Throw velocity is hard-capped before projecting the impact point.</summary>
    public const double MaxThrowSpeed = 3000.0;

    /// <summary>
    /// Maximum elastic stretch along the throw axis, as a fraction of the
    /// pill's length.
    /// </summary>
    public const double MaxStretch = 0.05;

    /// <summary>
    /// Rubber-band transform: maps raw pull distance x → eased stretch y.
    /// Always ≤ PullStretch, asymptotically approaches it for large x.
    /// </summary>
    public static double StretchFor(double pull)
    {
        if (pull <= 0) return 0;
        var l = PullStretch;
        var c = RubberConstant;
        // Example: a 40 px pull gives 1980 / 112 ≈ 17.7 px. The slope starts at 0.55, and the
        // result approaches 90 as the pull grows.
        return (pull * l * c) / (l + c * pull);
    }

    /// <summary>
    /// Decide whether a release should detach after traveling <paramref name="pull"/>
    /// px. (Fling handling is separate: see <see cref="IsFling"/>.)
    /// </summary>
    public static bool ShouldDetach(double pull) => pull >= TearDistance;

    /// <summary>
    /// True when a pointer move stays within <see cref="ClickSlop"/>, so it
    /// counts as a click rather than a drag.
    /// </summary>
    public static bool IsClick(double dx, double dy) => (dx * dx + dy * dy) <= ClickSlop * ClickSlop;

    public static bool IsFling(double speed) => speed >= FlingSpeed;

    /// <summary>Cap a projected throw speed (px/s) to <see cref="MaxThrowSpeed"/>.</summary>
    public static (double Vx, double Vy) ClampThrow(double vx, double vy)
    {
        // NaN or infinite velocity (e.g. a divergent pull/dt) would otherwise
        // propagate straight through to the animation target. Treat it as a
        // stationary throw rather than poisoning the UI.
        if (double.IsNaN(vx) || double.IsNaN(vy) || double.IsInfinity(vx) || double.IsInfinity(vy))
            return (0, 0);

        var speed = Math.Sqrt(vx * vx + vy * vy);
        if (speed <= MaxThrowSpeed) return (vx, vy);

        // Uniform scaling keeps the direction. Example: (3000, 4000) has speed 5000, scale 0.6,
        // giving (1800, 2400).
        var scale = MaxThrowSpeed / speed;
        return (vx * scale, vy * scale);
    }

    /// <summary>True when the pill's top edge reaches the top third of the screen.</summary>
    public static bool ReachesEdge(double x, double y, double screenHeight) =>
        y <= screenHeight / 3.0;

    /// <summary>
    /// Impact point = origin + throw vector × a fixed profile time of ≈ 0.499 s.
    /// </summary>
    public static (double X, double Y) Project(double x, double y, double vx, double vy)
    {
        const double ProfileSeconds = 0.49899999999999956;
        return (x + vx * ProfileSeconds, y + vy * ProfileSeconds);
    }

    /// <summary>
    /// Elastic stretch along the pull axis from throw speed, capped at
    /// <see cref="MaxStretch"/> (5%). Returns length/width scale factors for
    /// the pill's pull axis and its cross axis respectively.
    /// </summary>
    public static (double Length, double Width) StretchForSpeed(double vx, double vy)
    {
        // A non-finite velocity gets no stretch.
        if (!double.IsFinite(vx) || !double.IsFinite(vy)) return (1.0, 1.0);

        var speed = Math.Sqrt(vx * vx + vy * vy);
        // The full 5% is reached at 1500 px/s. At 750 px/s the length becomes 1.025 and the width
        // ≈ 0.976.
        var stretch = Math.Clamp(speed / 1500.0, 0, 1) * MaxStretch;

        var along = 1.0 + stretch;
        var across = 1.0 / along; // preserve area (volume conservation)
        // When |vx| equals |vy|, the horizontal axis gets the length.
        return Math.Abs(vx) >= Math.Abs(vy) ? (along, across) : (across, along);
    }
}
