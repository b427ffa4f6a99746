namespace DynamicIsland.Core.Settings;

/// <summary>
/// Pure helpers for the <c>HKCU\…\Run</c> autostart command string. Knows nothing about
/// <c>RegistryKey</c>; this class only quotes, unquotes, and compares command strings.
/// <para>
/// A path with spaces must be quoted, or the OS runs the path prefix and hands the rest
/// to it as arguments. A path such as <c>C:\Program Files\App\My App.exe</c> left
/// unquoted would be started as <c>C:\Program</c>, which does not exist, so nothing
/// happens at logon.
/// </para>
/// <para>
/// Unquoted Run values may carry arguments, so for an unquoted command only the first
/// token is taken as the executable.
/// </para>
/// </summary>
public static class AutoStartEntry
{
    /// <summary>Value name the single <c>Run</c> entry lives under.</summary>
    public const string ValueName = "DynamicIsland";

    /// <summary>
    /// The canonical form of an autostart command: the executable path quoted, nothing
    /// else. Empty when the path can't be quoted safely (empty, or contains a quote
    /// character, which Windows file names can't and a command line can't escape).
    /// </summary>
    public static string Quote(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return string.Empty;
        }

        // Trimming first means a path with stray leading or trailing spaces still quotes to the
        // same canonical command, so later comparisons against it match.
        var trimmed = executablePath.Trim();
        if (trimmed.Contains('"'))
        {
            return string.Empty;
        }

        return "\"" + trimmed + "\"";
    }

    /// <summary>
    /// The executable a command would launch, independent of how it's quoted: the quoted
    /// path when the command starts with a quote, otherwise the first unquoted token
    /// (which <c>CreateProcess</c> itself treats as the program). False when no
    /// executable can be read from the command.
    /// </summary>
    public static bool TryExtractExecutable(string command, out string executablePath)
    {
        executablePath = string.Empty;
        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        var trimmed = command.Trim();
        // A leading quote means the executable ends at the next quote, so spaces inside the quoted
        // path stay part of it.
        if (trimmed[0] == '"')
        {
            var closingQuote = trimmed.IndexOf('"', 1);
            // A closing quote at index 1 is an empty pair; no closing quote at all gives -1. Both
            // mean no executable can be read.
            if (closingQuote <= 1)
            {
                return false;
            }

            // For "\"C:\\My App.exe\" --min" the closing quote sits at 14, so characters 1 through
            // 13 give C:\My App.exe and the argument is dropped.
            executablePath = trimmed.Substring(1, closingQuote - 1).Trim();
            return executablePath.Length > 0;
        }

        // Unquoted, the path ends at the first space, so C:\Program Files\App.exe reads as
        // C:\Program and will not match the expected path.
        var firstSpace = trimmed.IndexOf(' ');
        executablePath = (firstSpace < 0 ? trimmed : trimmed.Substring(0, firstSpace)).Trim();
        return executablePath.Length > 0;
    }

    /// <summary>
    /// Whether the command launches the expected executable, ignoring quoting and case
    /// (Windows paths are case-insensitive). Never throws on malformed input.
    /// </summary>
    public static bool PointsTo(string command, string expectedPath)
    {
        // The expected path is only trimmed, not unquoted, so callers pass the bare path rather
        // than the output of Quote.
        return !string.IsNullOrWhiteSpace(expectedPath)
            && TryExtractExecutable(command, out var extracted)
            && string.Equals(extracted, expectedPath.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
