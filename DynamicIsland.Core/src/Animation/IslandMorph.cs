/*
 * Animates the island from one geometry to another. Width, height, the three opacities and robot
 * scale each follow their own SpringValue. Corner radius and flare are not sprung; they are
 * interpolated between their start and end values by body progress, the fraction of the height
 * change already travelled, or of the width change when height stays the same. SetTarget records
 * those start and end references and picks the body's spring profile, Step advances everything
 * once per frame, and SnapTo jumps straight to a geometry. Geometries pass through Normalize both
 * on input and in Current.
 */
namespace DynamicIsland.Core.Animation;

public sealed class IslandMorph
{
    /// <summary>
    /// The size pair is used for width and height, and the opacity pair for the 0-to-1 springs and
    /// robot scale. Each pair drives the rest check, the final snap and the spring's own Epsilon.
    /// </summary>
    private const double PositionEpsilon = 0.25;
    private const double VelocityEpsilon = 2.0;
    private const double OpacityPositionEpsilon = 0.002;
    private const double OpacityVelocityEpsilon = 0.02;
    private readonly SpringValue _widthSpring = new(0);
    private readonly SpringValue _heightSpring = new(0);
    private readonly SpringValue _compactOpacitySpring = new(0);
    private readonly SpringValue _expandedOpacitySpring = new(0);
    private readonly SpringValue _robotScaleSpring = new(0);
    private readonly SpringValue _surfaceOpacitySpring = new(0);

    /// <summary>
    /// The From/To pairs bracket the current transition, and Step mixes between them by body
    /// progress.
    /// </summary>
    private double _cornerRadius;
    private double _flare;
    private double _radiusFrom;
    private double _radiusTo;
    private double _flareFrom;
    private double _flareTo;
    /// <summary>
    /// These are fixed in SetTarget, so progress is measured against the original span rather than
    /// a moving start.
    /// </summary>
    private double _progressRefFromHeight;
    private double _progressRefToHeight;
    private double _progressRefFromWidth;
    private double _progressRefToWidth;

    /// <summary>
    /// The springs start at 0, so this snap is what makes a new instance begin as Idle.
    /// </summary>
    public IslandMorph() { SnapTo(IslandGeometry.Idle); }

    /// <summary>
    /// Opacities are clamped because spring overshoot can leave the 0 to 1 range; robot scale is
    /// passed through unclamped.
    /// </summary>
    public IslandGeometry Current => Normalize(new IslandGeometry(
        _widthSpring.Value,
        _heightSpring.Value,
        _cornerRadius,
        _flare,
        Math.Clamp(_compactOpacitySpring.Value, 0, 1),
        Math.Clamp(_expandedOpacitySpring.Value, 0, 1),
        _robotScaleSpring.Value,
        Math.Clamp(_surfaceOpacitySpring.Value, 0, 1)));
    public bool IsAtRest => AllAtRest();
    /// <summary>
    /// Only SetTarget updates IsOpening and IsPageSwap; SnapTo leaves their last values.
    /// </summary>
    public bool IsOpening { get; private set; }
    public bool IsPageSwap { get; private set; }

    /// <summary>
    /// Making from, to and current equal for the radius, flare and size references means
    /// BodyProgress then returns 1, so Step holds radius and flare at the target.
    /// </summary>
    public void SnapTo(IslandGeometry geometry)
    {
        var target = Normalize(geometry);
        _widthSpring.SnapTo(target.Width);
        _heightSpring.SnapTo(target.Height);
        _compactOpacitySpring.SnapTo(target.CompactOpacity);
        _expandedOpacitySpring.SnapTo(target.ExpandedOpacity);
        _robotScaleSpring.SnapTo(target.RobotScale);
        _surfaceOpacitySpring.SnapTo(target.SurfaceOpacity);
        _cornerRadius = _radiusFrom = _radiusTo = target.CornerRadius;
        _flare = _flareFrom = _flareTo = target.Flare;
        _progressRefFromHeight = _progressRefToHeight = target.Height;
        _progressRefFromWidth = _progressRefToWidth = target.Width;
        ConfigureTolerances();
    }

    public void SetTarget(IslandGeometry geometry, bool reducedMotion = false)
    {
        var target = Normalize(geometry);
        if (reducedMotion) { SnapTo(target); return; }
        // No-op if already animating toward (approximately) the same geometry.
        if (IsSameGeometry(target, CurrentTarget())) return;
        // Starting from Current rather than the old target lets a retarget in mid-animation begin
        // where the island visibly is.
        var current = Current;
        // The island is opening when it grows taller, or, at equal height, grows wider; e.g. Alert
        // (310x60) to MediaCompact (348x66) opens, and the reverse closes.
        IsOpening = target.Height > current.Height + 0.001
            || (Math.Abs(target.Height - current.Height) < 0.001 && target.Width > current.Width + 0.001);
        // A page swap is a resize between two bodies of at least 300x190 that moves either side by
        // more than 1; e.g. Music 420x226 to Settings 480x484 qualifies, while Idle to Music does
        // not, because Idle is 150 wide.
        var extendedBody = current.Width >= 300 && target.Width >= 300
            && current.Height >= 190 && target.Height >= 190;
        IsPageSwap = extendedBody && (Math.Abs(target.Height - current.Height) > 1 || Math.Abs(target.Width - current.Width) > 1);
        // Radius and flare start from their displayed values, so an interrupted morph continues
        // without a jump.
        _radiusFrom = _cornerRadius;
        _radiusTo = target.CornerRadius;
        _flareFrom = _flare;
        _flareTo = target.Flare;
        _progressRefFromHeight = current.Height;
        _progressRefToHeight = target.Height;
        _progressRefFromWidth = current.Width;
        _progressRefToWidth = target.Width;
        _widthSpring.SetTarget(target.Width);
        _heightSpring.SetTarget(target.Height);
        _compactOpacitySpring.SetTarget(target.CompactOpacity);
        _expandedOpacitySpring.SetTarget(target.ExpandedOpacity);
        _robotScaleSpring.SetTarget(target.RobotScale);
        _surfaceOpacitySpring.SetTarget(target.SurfaceOpacity);
    }

    public void Step(double deltaSeconds, bool expanded = false, bool reducedMotion = false)
    {
        if (reducedMotion) { SnapTo(CurrentTarget()); return; }
        if (deltaSeconds <= 0) return;
        // Mixing before the rest check lets a target that changed only radius or flare still land:
        // with no size change BodyProgress is 1 and Mix returns the new end values.
        var bodyProgress = BodyProgress();
        _cornerRadius = Mix(_radiusFrom, _radiusTo, bodyProgress);
        _flare = Mix(_flareFrom, _flareTo, bodyProgress);
        if (IsAtRest) return;
        // PageSwap takes priority, then opening versus closing.
        var bodyOptions = IsPageSwap ? SpringOptions.PageSwap : IsOpening ? SpringOptions.Island : SpringOptions.Close;
        _widthSpring.Step(deltaSeconds, bodyOptions);
        _heightSpring.Step(deltaSeconds, bodyOptions);

        // Recomputed after the body moves so radius and flare follow this frame's size.
        bodyProgress = BodyProgress();
        _cornerRadius = Mix(_radiusFrom, _radiusTo, bodyProgress);
        _flare = Mix(_flareFrom, _flareTo, bodyProgress);
        _robotScaleSpring.Step(deltaSeconds, SpringOptions.Island);
        _compactOpacitySpring.Step(deltaSeconds, SpringOptions.Smooth);
        _expandedOpacitySpring.Step(deltaSeconds, SpringOptions.Smooth);
        _surfaceOpacitySpring.Step(deltaSeconds, SpringOptions.Smooth);
        SnapSpringsThatAreCloseEnough();
    }

    /// <summary>
    /// For example, a height going from 60 to 226 with the spring at 143 gives (143-60)/166 = 0.5,
    /// and overshoot past 226 clamps to 1. When neither height nor width changes, the transition
    /// counts as finished.
    /// </summary>
    private double BodyProgress()
    {
        var heightSpan = _progressRefToHeight - _progressRefFromHeight;
        if (Math.Abs(heightSpan) < 0.001)
        {
            var widthSpan = _progressRefToWidth - _progressRefFromWidth;
            if (Math.Abs(widthSpan) < 0.001) { return 1; }
            return Math.Clamp((_widthSpring.Value - _progressRefFromWidth) / widthSpan, 0, 1);
        }
        return Math.Clamp((_heightSpring.Value - _progressRefFromHeight) / heightSpan, 0, 1);
    }

    private static double Mix(double from, double to, double progress) =>
        from + (to - from) * Math.Clamp(progress, 0, 1);

    private void SnapSpringsThatAreCloseEnough()
    {
        SnapIfClose(_widthSpring, PositionEpsilon, VelocityEpsilon);
        SnapIfClose(_heightSpring, PositionEpsilon, VelocityEpsilon);
        SnapIfClose(_robotScaleSpring, OpacityPositionEpsilon, OpacityVelocityEpsilon);
        SnapIfClose(_compactOpacitySpring, OpacityPositionEpsilon, OpacityVelocityEpsilon);
        SnapIfClose(_expandedOpacitySpring, OpacityPositionEpsilon, OpacityVelocityEpsilon);
        SnapIfClose(_surfaceOpacitySpring, OpacityPositionEpsilon, OpacityVelocityEpsilon);
        // Radius and flare were last mixed before the snap, so they are set exactly to their end
        // values once everything rests.
        if (IsAtRest) { _cornerRadius = _radiusTo; _flare = _flareTo; }
    }

    private static void SnapIfClose(SpringValue spring, double positionEpsilon, double velocityEpsilon)
    {
        // This is the same test as IsSpringAtRest, so a spring that passes is placed exactly on
        // its target.
        if (Math.Abs(spring.Value - spring.Target) < positionEpsilon &&
            Math.Abs(spring.Velocity) < velocityEpsilon)
            spring.SnapTo(spring.Target);
    }

    private bool AllAtRest() =>
        IsSpringAtRest(_widthSpring, PositionEpsilon, VelocityEpsilon) &&
        IsSpringAtRest(_heightSpring, PositionEpsilon, VelocityEpsilon) &&
        IsSpringAtRest(_robotScaleSpring, OpacityPositionEpsilon, OpacityVelocityEpsilon) &&
        IsSpringAtRest(_compactOpacitySpring, OpacityPositionEpsilon, OpacityVelocityEpsilon) &&
        IsSpringAtRest(_expandedOpacitySpring, OpacityPositionEpsilon, OpacityVelocityEpsilon) &&
        IsSpringAtRest(_surfaceOpacitySpring, OpacityPositionEpsilon, OpacityVelocityEpsilon);

    private static bool IsSpringAtRest(SpringValue spring, double positionEpsilon, double velocityEpsilon) =>
        Math.Abs(spring.Value - spring.Target) < positionEpsilon &&
        Math.Abs(spring.Velocity) < velocityEpsilon;

    /// <summary>
    /// Aligns each spring's own Epsilon with the tolerance used by the rest checks here.
    /// </summary>
    private void ConfigureTolerances()
    {
        _widthSpring.Epsilon = PositionEpsilon;
        _heightSpring.Epsilon = PositionEpsilon;
        _robotScaleSpring.Epsilon = OpacityPositionEpsilon;
        _compactOpacitySpring.Epsilon = OpacityPositionEpsilon;
        _expandedOpacitySpring.Epsilon = OpacityPositionEpsilon;
        _surfaceOpacitySpring.Epsilon = OpacityPositionEpsilon;
    }

    /// <summary>
    /// Rebuilds the geometry being animated toward from the spring targets and the radius and flare
    /// end values.
    /// </summary>
    private IslandGeometry CurrentTarget() =>
        Normalize(new IslandGeometry(_widthSpring.Target, _heightSpring.Target, _radiusTo, _flareTo, _compactOpacitySpring.Target, _expandedOpacitySpring.Target, _robotScaleSpring.Target, _surfaceOpacitySpring.Target));

    /// <summary>
    /// Sizes match within 0.1, opacities and robot scale within 0.01.
    /// </summary>
    private static bool IsSameGeometry(IslandGeometry a, IslandGeometry b) =>
        Math.Abs(a.Width - b.Width) < 0.1
        && Math.Abs(a.Height - b.Height) < 0.1
        && Math.Abs(a.CornerRadius - b.CornerRadius) < 0.1
        && Math.Abs(a.Flare - b.Flare) < 0.1
        && Math.Abs(a.CompactOpacity - b.CompactOpacity) < 0.01
        && Math.Abs(a.ExpandedOpacity - b.ExpandedOpacity) < 0.01
        && Math.Abs(a.RobotScale - b.RobotScale) < 0.01
        && Math.Abs(a.SurfaceOpacity - b.SurfaceOpacity) < 0.01;

    /// <summary>
    /// Progress is how far the height has moved from Idle's height toward targetHeight. Readiness
    /// stays 0 up to 45% and reaches 1 at 75%; e.g. progress 0.6 gives 0.5. The span floor of 1
    /// avoids dividing by zero or a negative when the target is at or below Idle.
    /// </summary>
    public static double ContentReadiness(double currentHeight, double targetHeight)
    {
        var progressSpan = Math.Max(1, targetHeight - IslandGeometry.Idle.Height);
        var progress = Math.Clamp((currentHeight - IslandGeometry.Idle.Height) / progressSpan, 0, 1);
        return SmoothStep(0.45, 0.75, progress);
    }

    /// <summary>
    /// This is the height at which ContentReadiness first rises above 0, for targets at least one
    /// unit above Idle's height.
    /// </summary>
    public static double ContentReadinessMinHeight(double targetHeight) =>
        IslandGeometry.Idle.Height + (Math.Max(1, targetHeight) - IslandGeometry.Idle.Height) * 0.45;

    public static double SmoothStep(double edge0, double edge1, double value)
    {
        // Equal or reversed edges degrade to a hard step at edge1.
        if (edge1 <= edge0) { return value >= edge1 ? 1 : 0; }
        var progress = Math.Clamp((value - edge0) / (edge1 - edge0), 0, 1);
        // Hermite easing 3t² - 2t³, flat at both ends.
        return progress * progress * (3 - 2 * progress);
    }

    /// <summary>
    /// Floors both sizes at 1, keeps the radius within the height and the flare within a quarter of
    /// the width; e.g. width 348 allows flare up to 87.
    /// </summary>
    private static IslandGeometry Normalize(IslandGeometry geometry) => geometry with
    {
        Width = Math.Max(1, geometry.Width),
        Height = Math.Max(1, geometry.Height),
        CornerRadius = Math.Clamp(geometry.CornerRadius, 0, Math.Max(1, geometry.Height)),
        Flare = Math.Clamp(geometry.Flare, 0, Math.Max(1, geometry.Width) / 4),
    };
}
