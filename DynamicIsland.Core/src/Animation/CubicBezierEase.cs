/*
 * Maps a progress value in [0, 1] through a cubic Bézier whose end points are fixed at (0,0) and
 * (1,1). Evaluate first finds the curve parameter t whose X equals the input. It tries Newton
 * steps and falls back to bisection when that fails. It then returns Y at that t.
 */
namespace DynamicIsland.Core.Animation;

/// <summary>
/// CSS-style cubic-bezier easing curve. Solves X(t) via Newton-Raphson (8
/// iterations, eps 1e-6) with bisection fallback, then returns Y(t).
/// </summary>
public readonly record struct CubicBezierEase(double X1, double Y1, double X2, double Y2)
{
    /// <summary>
    /// Y1 is above 1, so the eased value overshoots past 1 before settling back.
    /// </summary>
    public static CubicBezierEase Opening => new(0.34, 1.32, 0.50, 1.00);

    public static CubicBezierEase Closing => new(0.22, 1.00, 0.36, 1.00);

    public static CubicBezierEase Linear => new(0, 0, 1, 1);

    /// <summary>Evaluate the eased Y for an input progress x in [0, 1].</summary>
    public double Evaluate(double x)
    {
        if (double.IsNaN(x)) return 0;
        if (x <= 0) return 0;
        if (x >= 1) return 1;

        return Bezier(SolveForX(x), Y1, Y2);
    }

    private double SolveForX(double x)
    {
        // Clamping the X controls to [0, 1] keeps X(t) non-decreasing, which the bisection below
        // relies on.
        var x1 = Math.Clamp(X1, 0, 1);
        var x2 = Math.Clamp(X2, 0, 1);
        var t = x;

        // Newton-Raphson
        for (var i = 0; i < 8; i++)
        {
            var error = Bezier(t, x1, x2) - x;
            if (Math.Abs(error) < 1e-6) return t;
            var derivative = BezierDerivative(t, x1, x2);
            // A near-flat slope would send the Newton step far off, so the solve hands over to
            // bisection instead.
            if (Math.Abs(derivative) < 1e-6) break;
            t -= error / derivative;
            t = Math.Clamp(t, 0, 1);
        }

        // Bisection fallback
        double lo = 0, hi = 1;
        t = x;
        for (var i = 0; i < 24; i++)
        {
            var estimate = Bezier(t, x1, x2);
            if (Math.Abs(estimate - x) < 1e-6) break;
            if (estimate < x) lo = t; else hi = t;
            t = (lo + hi) / 2;
        }
        return t;
    }

    private static double Bezier(double t, double c1, double c2)
    {
        var mt = 1 - t;
        // With end points 0 and 1 this is 3(1−t)²t·c1 + 3(1−t)t²·c2 + t³; for Linear (0,1) it
        // gives 3t² − 2t³ on both axes, so Y equals X.
        return 3 * mt * mt * t * c1 + 3 * mt * t * t * c2 + t * t * t;
    }

    private static double BezierDerivative(double t, double c1, double c2)
    {
        var mt = 1 - t;
        return 3 * mt * mt * c1 + 6 * mt * t * (c2 - c1) + 3 * t * t * (1 - c2);
    }
}
