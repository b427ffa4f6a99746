/*
 * Holds teleprompter display preferences. Normalized returns a copy with each numeric value
 * clamped into its Min/Max range.
 */
namespace DynamicIsland.Core.Teleprompter;

public sealed record TeleprompterSettings
{
    public const int MinWordsPerMinute = 40;
    public const int MaxWordsPerMinute = 400;
    public const double MinTextSizeDip = 16;
    public const double MaxTextSizeDip = 72;
    public const double MinLineHeightMultiplier = 1.1;
    public const double MaxLineHeightMultiplier = 2.6;
    public const int MinCountdownSeconds = 0;
    public const int MaxCountdownSeconds = 10;

    public int WordsPerMinute { get; init; } = 140;
    public double TextSizeDip { get; init; } = 30;
    public double LineHeightMultiplier { get; init; } = 1.5;
    public bool Mirror { get; init; }
    public int CountdownSeconds { get; init; } = 3;

    /// <summary>
    /// A NaN size or multiplier falls back to its default first, because Math.Clamp passes NaN
    /// through unchanged. Examples: 90 DIP clamps to 72, and 20 wpm clamps to 40.
    /// </summary>
    public TeleprompterSettings Normalized() => this with
    {
        WordsPerMinute = Math.Clamp(WordsPerMinute, MinWordsPerMinute, MaxWordsPerMinute),
        TextSizeDip = Math.Clamp(double.IsNaN(TextSizeDip) ? 30 : TextSizeDip, MinTextSizeDip, MaxTextSizeDip),
        LineHeightMultiplier = Math.Clamp(double.IsNaN(LineHeightMultiplier) ? 1.5 : LineHeightMultiplier, MinLineHeightMultiplier, MaxLineHeightMultiplier),
        CountdownSeconds = Math.Clamp(CountdownSeconds, MinCountdownSeconds, MaxCountdownSeconds),
    };

    /// <summary>
    /// Uses the values as stored rather than normalized ones. With the defaults, 30 × 1.5 gives 45.
    /// </summary>
    public double LineHeightDip => TextSizeDip * LineHeightMultiplier;

    public static TeleprompterSettings Default => new();
}
