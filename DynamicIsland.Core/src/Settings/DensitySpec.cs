namespace DynamicIsland.Core.Settings;

/// <summary>
/// Pure expanded-panel sizing for an <see cref="IslandDensity"/>.
/// </summary>
/// <remarks>
/// Kept separate from the UI density glue so width scaling and rounding
/// are deterministic and unit-testable.
/// </remarks>
public readonly record struct DensitySpec(double WidthScale)
{
    /// <summary>
    /// Smallest expanded panel either density may produce, even at
    /// <see cref="IslandDensity.Compact"/>.
    /// </summary>
    public const double MinWidth = 120;

    /// <summary>Resolves the canonical spec for <paramref name="density"/>.</summary>
    public static DensitySpec For(IslandDensity density) => density switch
    {
        IslandDensity.Compact => new DensitySpec(0.95),
        IslandDensity.Aired => new DensitySpec(1.07),
        _ => new DensitySpec(1.00),
    };

    /// <summary>True when the spec leaves the base width unchanged.</summary>
    public bool IsIdentity => Math.Abs(WidthScale - 1.0) < 0.0001;

    /// <summary>
    /// The width produced by applying this spec to <paramref name="baseWidth"/>.
    ///
    /// <para>Returns <c>0</c> when <paramref name="baseWidth"/> is not a usable size — not
    /// finite, or not positive — which callers must treat as "nothing to apply", <b>not</b> as
    /// a width to apply. Otherwise the scaled width is rounded to one decimal and never
    /// falls below <see cref="MinWidth"/>.</para>
    ///
    /// <para><c>NaN</c> has to be guarded explicitly: <c>Math.Max</c> and
    /// <c>Math.Round</c> otherwise propagate it, and <c>NaN &lt; MinWidth</c> is
    /// false.</para>
    /// </summary>
    public double Width(double baseWidth)
    {
        // Zero, negative, NaN and infinite bases all return 0 before any scaling. A zero result is
        // therefore a signal, never a real width, because real widths are at least MinWidth.
        if (double.IsNaN(baseWidth) || double.IsInfinity(baseWidth) || baseWidth <= 0)
        {
            return 0;
        }

        // For example, 300 at Aired scale 1.07 gives 321.0. At Compact scale 0.95, 120 gives
        // 114.0, which is raised to MinWidth 120.
        var scaled = baseWidth * WidthScale;
        // The clamp runs after rounding, so the result is always at least 120 and has at most one
        // decimal.
        return Math.Max(MinWidth, Math.Round(scaled, 1, MidpointRounding.AwayFromZero));
    }
}
