/*
 * Animates one number with a damped spring. Callers set or launch a target on a SpringValue, call
 * Step once per frame with the elapsed seconds and a SpringOptions, then read Value. Step splits
 * the time into fixed substeps, integrates with unit mass, and snaps to the target once the value
 * is close and slow enough.
 */
using System.Globalization;

namespace DynamicIsland.Core.Animation;

public sealed class SpringValue
{
    private const double RestVelocity = 0.35;

    private double _value;
    private double _velocity;

    public double Epsilon { get; set; } = 0.01;

    public SpringValue(double initial = 0)
    {
        _value = initial;
        Target = initial;
    }

    public double Value => _value;

    public double Velocity => _velocity;

    public double Target { get; private set; }

    /// <summary>
    /// Position and speed must both be small, so a value crossing the target at speed is not at
    /// rest.
    /// </summary>
    public bool IsAtRest => Math.Abs(_value - Target) < Epsilon && Math.Abs(_velocity) < RestVelocity;

    public void SetTarget(double target) => Target = target;

    public void SnapTo(double value)
    {
        _value = value;
        Target = value;
        _velocity = 0;
    }

    // Seed both position and velocity so an interrupted motion keeps its momentum.
    public void Launch(double value, double velocity, double target)
    {
        _value = value;
        _velocity = velocity;
        Target = target;
    }

    public void Step(double deltaSeconds, SpringOptions options)
    {
        options = options.Normalized();
        if (deltaSeconds <= 0)
        {
            return;
        }

        const double FixedStep = 1.0 / 240;
        // Frame gaps over 0.1 s are cut to 0.1 s, so after a stall the spring resumes instead of
        // jumping; 0.05 s runs as about twelve 1/240 s substeps.
        var remaining = Math.Min(deltaSeconds, 0.1);
        while (remaining > 0)
        {
            var substep = Math.Min(FixedStep, remaining);
            Integrate(substep, options);
            remaining -= substep;
            if (IsAtRest)
            {
                // Snapping removes the leftover offset and ends the loop early, so later calls
                // start from rest.
                _value = Target;
                _velocity = 0;
                return;
            }
        }
    }

    private void Integrate(double dt, SpringOptions options)
    {
        var stretch = _value - Target;
        var acceleration = -options.Stiffness * stretch - options.Damping * _velocity;
        // Mass is taken as 1, so acceleration is -Stiffness·stretch - Damping·velocity; velocity
        // is updated before it moves the value.
        _velocity += acceleration * dt;
        _value += _velocity * dt;
    }

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"v={_value:F2} t={Target:F2} vel={_velocity:F2}");
}

public readonly record struct SpringOptions(double Stiffness, double Damping)
{
    /// <summary>
    /// With unit mass the damping ratio is Damping / (2·√Stiffness): about 0.80 here and in Panel,
    /// so these overshoot slightly.
    /// </summary>
    public static SpringOptions Snappy => new(Stiffness: 223.8, Damping: 23.94);
    public static SpringOptions Panel => new(Stiffness: 223.8, Damping: 23.94);
    /// <summary>
    /// Close, Smooth and Snap all have a damping ratio of about 1.0, so they settle with little or
    /// no overshoot.
    /// </summary>
    public static SpringOptions Close => new(Stiffness: 195, Damping: 27.93);
    public static SpringOptions Smooth => new(Stiffness: 438.6, Damping: 41.89);
    public static SpringOptions Snap => new(Stiffness: 815.7, Damping: 57.12);
    /// <summary>The page row's morph between dots and icons.</summary>
    public static SpringOptions NavRow => new(Stiffness: 320, Damping: 26);
    /// <summary>The body's size change when moving from one expanded page to another.</summary>
    public static SpringOptions PageSwap => new(Stiffness: 200, Damping: 29);

    /// <summary>Clamp stiffness and damping to a sane range.</summary>
    public SpringOptions Normalized()
    {
        // A stiffness of 5000 runs as 2000 and a damping of 0 as 1, so the spring always pulls
        // toward the target and always loses energy.
        var stiffness = Math.Clamp(Stiffness, 1, 2000);
        var damping = Math.Clamp(Damping, 1, 200);
        return new SpringOptions(stiffness, damping);
    }

    /// <summary>
    /// Island's damping ratio is about 0.72, so it overshoots; Gentle's is about 1.0.
    /// </summary>
    public static SpringOptions Island => new(Stiffness: 155, Damping: 18);
    public static SpringOptions Gentle => new(Stiffness: 155, Damping: 25);
}
