namespace DynamicIsland.Core.Teleprompter;

/// <summary>
/// The rules for a teleprompter script's text, shared by the editor, the store and the player
/// host so all three count and cut it the same way.
/// </summary>
public static class TeleprompterScript
{
    /// <summary>Matches the editor TextBox MaxLength in TeleprompterWindow.xaml.</summary>
    public const int MaxLength = 20000;

    /// <summary>Unix line endings, no surrounding blank space, at most <see cref="MaxLength"/> characters.</summary>
    public static string Normalize(string? text)
    {
        var value = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        return value.Length > MaxLength ? value[..MaxLength] : value;
    }

    public static bool IsEmpty(string? text) => string.IsNullOrWhiteSpace(text);

    public static int CountWords(string? text)
        => (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>Reading time at the settings' words per minute.</summary>
    public static TimeSpan EstimateDuration(string? text, TeleprompterSettings settings)
        => TimeSpan.FromMinutes((double)CountWords(text) / settings.Normalized().WordsPerMinute);

    /// <summary>"m:ss" rounded to the nearest second; minutes go past 59.</summary>
    public static string FormatDuration(TimeSpan duration)
    {
        var seconds = duration > TimeSpan.Zero ? (long)Math.Round(duration.TotalSeconds) : 0;
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    public static bool IsAtLimit(string? text) => (text?.Length ?? 0) >= MaxLength;
}
