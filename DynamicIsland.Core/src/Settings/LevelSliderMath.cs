namespace DynamicIsland.Core.Settings;

/// <summary>
/// Perhitungan kontrol level. Penggeser di overlay mengubah volume ataupun kecerahan,
/// dan semuanya bertemu di sini: dari posisi kursor ke persen, dari persen ke pecahan
/// lebar, dan dari keadaan ke glif ikon.
///
/// <para>Murni dan tanpa state sehingga pembulatan, penjepitan, dan ikonnya bisa diuji
/// tanpa jendela maupun perangkat audio.</para>
/// </summary>
public static class LevelSliderMath
{
    /// <summary>
    /// Lower bound for every percent this class returns or clamps; invalid positions and widths
    /// fall back to it.
    /// </summary>
    public const int MinPercent = 0;

    public const int MaxPercent = 100;

    /// <summary>
    /// Percent change per wheel notch, meant as the delta passed to Step.
    /// </summary>
    public const int WheelStep = 2;

    /// <summary>Glif ikon kecerahan.</summary>
    public const string BrightnessGlyph = "\uE706";

    /// <summary>
    /// Dari kursor ke persen. Separuh lebar penunjuk di tiap tepi tidak ikut dihitung,
    /// sehingga pusat penunjuk mencapai 0 dan 100 tepat di ujung trek.
    /// </summary>
    /// <param name="x">Posisi kursor mendatar, dalam piksel/dip logis.</param>
    /// <param name="trackWidth">Lebar trek, bukan penunjuknya.</param>
    /// <param name="thumbWidth">Lebar penunjuk; nilai tidak sah dianggap 0.</param>
    public static int PercentFromPosition(double x, double trackWidth, double thumbWidth = 0)
    {
        // NaN, infinite or non-positive track widths would make the division meaningless, so they
        // read as 0 rather than throwing.
        if (double.IsNaN(x) || double.IsInfinity(x) ||
            double.IsNaN(trackWidth) || double.IsInfinity(trackWidth) ||
            trackWidth <= 0)
        {
            return MinPercent;
        }

        // A NaN, infinite or negative thumb width counts as 0, so the whole track is usable.
        var thumb = double.IsNaN(thumbWidth) || double.IsInfinity(thumbWidth) || thumbWidth < 0
            ? 0
            : thumbWidth;
        var usable = trackWidth - thumb;
        // When the thumb is as wide as the track or wider, no position can be mapped, so the
        // result is 0.
        if (usable <= 0)
        {
            return MinPercent;
        }

        // Example: track 200, thumb 20, x 110 gives (110 - 10) / 180 = 0.555, which rounds to 56.
        var fraction = (x - thumb / 2d) / usable;
        // Clamping before rounding keeps positions past either end at exactly 0 or 100; Math.Round
        // uses banker's rounding, so 12.5 becomes 12.
        return (int)Math.Round(Math.Clamp(fraction, 0d, 1d) * MaxPercent);
    }

    /// <summary>Persen ke pecahan 0..1, terjepit: penunjuk tidak boleh setengah keluar.</summary>
    public static double FractionFor(int percent) => Math.Clamp(percent, MinPercent, MaxPercent) / 100d;

    /// <summary>
    /// Langkah (misalnya dari gulir), terjepit di tepinya.
    /// </summary>
    public static int Step(int percent, int delta) => (int)Math.Clamp((long)percent + delta, MinPercent, MaxPercent);

    /// <summary>
    /// Teks persen di ikon. Kanal tanpa perangkat memakai tanda pisah, bukan "0%".
    /// Senyap ditampilkan sebagai "Mute", bukan sebagai 0%.
    /// </summary>
    public static string Label(int percent, bool muted, bool available)
    {
        if (!available)
        {
            // An unavailable channel shows a dash whatever the percent or mute state is.
            return "—";
        }
        return muted ? "Mute" : $"{Math.Clamp(percent, MinPercent, MaxPercent)}%";
    }

    /// <summary>
    /// Glif volume: tanpa perangkat, bersuara, atau senyap.
    /// </summary>
    public static string Glyph(bool muted, bool available = true)
    {
        if (!available)
        {
            return "\uE7BA";
        }
        return muted ? "\uE74F" : "\uE767";
    }
}
