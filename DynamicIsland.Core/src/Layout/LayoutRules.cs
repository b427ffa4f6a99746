namespace DynamicIsland.Core.Layout;

/// <summary>
/// The judgements of the layout audit, kept apart from WPF so the audit's self-test and the
/// unit tests check the same rules.
/// </summary>
public static class LayoutRules
{
    /// <summary>Layout and transform rounding below this many units is not a fault.</summary>
    private const double Tolerance = 1.5;

    /// <summary>
    /// Whether text needing <paramref name="natural"/> width is cut off in
    /// <paramref name="available"/> width. Trimmed text ends in an ellipsis, so it is not clipped.
    /// </summary>
    public static bool IsTextClipped(string text, double available, double natural, bool trimming)
    {
        if (string.IsNullOrEmpty(text) || trimming)
        {
            return false;
        }

        return natural > available + Tolerance;
    }

    /// <summary>Whether the rect (l, t, r, b) leaves a body of the given size on any side.</summary>
    public static bool OverflowsBounds(double l, double t, double r, double b, double bodyW, double bodyH)
    {
        return l < -Tolerance || t < -Tolerance || r > bodyW + Tolerance || b > bodyH + Tolerance;
    }

    /// <summary>Whether content starting at <paramref name="contentTop"/> sits less than
    /// <paramref name="minGap"/> below the nav row's bottom (overlap included).</summary>
    public static bool IsTooClose(double navBottom, double contentTop, double minGap)
    {
        return contentTop - navBottom < minGap;
    }
}
