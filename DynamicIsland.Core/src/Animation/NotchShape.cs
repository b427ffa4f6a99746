/*
 * Holds the sizing rules for the notch outline. A height maps to an eased progress from 0 to 1
 * that blends corner radius and flare between their compact and expanded values, and the Effective
 * methods clamp those values to what fits a given size. FloatingSmoothingFor and Component decide
 * how square or round a corner is.
 */
namespace DynamicIsland.Core.Animation;

public enum NotchAttachment
{
    Attached,
    Floating,
}

public static class NotchShape
{
    public const double CompactRadius = 14;
    public const double ExpandedRadius = 32;
    public const double CompactFlare = 10;
    public const double ExpandedFlare = 22;
    public const double Squircle = 2.0;
    public const double Circular = 1.0;
    public const double CompactHeight = 30;
    public const double FullHeight = 120;

    public static double RadiusFor(double height) => Lerp(CompactRadius, ExpandedRadius, ProgressFor(height));

    public static double FlareFor(double height) => Lerp(CompactFlare, ExpandedFlare, ProgressFor(height));

    public static double ProgressFor(double height)
    {
        if (!double.IsFinite(height))
        {
            return 0;
        }

        var progress = Math.Clamp((height - CompactHeight) / (FullHeight - CompactHeight), 0, 1);
        // Smoothstep easing: linear 0.25 becomes about 0.156, so changes are slow near both ends;
        // height 75 gives 0.5, hence radius 23 and flare 16.
        return progress * progress * (3 - 2 * progress);
    }

    public static double EffectiveRadius(double width, double height, double radius, NotchAttachment attachment = NotchAttachment.Attached)
    {
        if (width <= 0 || height <= 0)
        {
            return 0;
        }

        // An attached notch rounds only its bottom corners, so height alone caps its radius; a
        // floating one is capped at half its smaller side.
        return attachment == NotchAttachment.Floating
            ? Math.Clamp(radius, 0, Math.Min(width, height) / 2)
            : Math.Clamp(radius, 0, height);
    }

    public static double EffectiveFlare(double width, double height, double flare)
    {
        if (flare <= 0 || width <= 0 || height <= 0)
        {
            return 0;
        }

        // Width 200, height 30 and flare 22 give min(22, 50, 10) = 10.
        return Math.Min(flare, Math.Min(width / 4, height / 3));
    }

    public static double FloatingSmoothingFor(double width, double height, double radius)
    {
        var maxRadius = Math.Min(width, height) / 2;
        if (maxRadius <= 0)
        {
            return Squircle;
        }

        const double CornerStart = 0.7;
        // Up to 70% of the largest possible radius the exponent stays 2; from there it eases to 1,
        // so a full pill gets circular ends. A ratio of 0.85 gives roundness 0.5 and k = 1.5.
        var roundness = Math.Clamp((radius / maxRadius - CornerStart) / 0.3, 0, 1);
        var eased = roundness * roundness * (3 - 2 * roundness);
        return Squircle + (Circular - Squircle) * eased;
    }

    /// <summary>
    /// k below 1 is raised to 1, so the exponent 1/k stays in (0, 1] and a value in [0, 1] is never
    /// made smaller.
    /// </summary>
    public static double Component(double value, double k) => Math.Pow(Math.Clamp(value, 0, 1), 1 / Math.Max(1, k));

    /// <summary>
    /// FlareFor never drops below CompactFlare, so for an attached notch this is true for any
    /// positive width and height.
    /// </summary>
    public static bool HasFlare(NotchAttachment attachment, double width, double height) =>
        attachment == NotchAttachment.Attached && EffectiveFlare(width, height, FlareFor(height)) > 0;

    private static double Lerp(double from, double to, double progress) => from + (to - from) * progress;
}
