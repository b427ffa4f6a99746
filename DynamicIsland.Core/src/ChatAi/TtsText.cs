/*
 * Turns assistant text into speakable plain text. Prepare runs StripMarkdown, StripUrls and
 * CollapseWhitespace in that order, and the later steps work on the output of the earlier ones. If
 * the result is still over the length limit, TruncateAtSentence cuts it back. Each step is public
 * and can also be called on its own.
 */
using System.Text;

namespace DynamicIsland.Core.ChatAi;

/// <summary>
/// Pure logic for preparing assistant output for text-to-speech — strips
/// markdown, collapses URLs, truncates long answers at a sentence boundary.
/// </summary>
public static class TtsText
{
    public const int MaxSpeechLength = 600;

    /// <summary>Prepare assistant output for TTS.</summary>
    public static string Prepare(string? text, int maxLength = MaxSpeechLength)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        var result = StripMarkdown(text);
        result = StripUrls(result);
        result = CollapseWhitespace(result);

        // Text made only of markup or links can end up empty after stripping.
        if (result.Length == 0) return string.Empty;
        if (result.Length <= maxLength) return result;

        return TruncateAtSentence(result, maxLength);
    }

    public static string StripMarkdown(string text)
    {
        var builder = new StringBuilder(text.Length);

        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];

            // Strip inline markers: *, _, ` (but keep the content)
            if (ch is '*' or '_' or '`') continue;

            // Strip heading markers (#)
            if (ch == '#' && IsLineStart(builder)) continue;

            // A '#' that is not at a line start, such as in "C#", is kept.
            builder.Append(ch);
        }

        // Strip list markers at the beginning of lines
        var lines = builder.ToString().Replace("```", string.Empty, StringComparison.Ordinal).Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            // Only lines that match a marker lose their leading whitespace; all others are left
            // untouched here, and CollapseWhitespace flattens them later.
            var trimmed = lines[i].TrimStart();
            if (trimmed.StartsWith("- ", StringComparison.Ordinal) ||
                trimmed.StartsWith("* ", StringComparison.Ordinal) ||
                trimmed.StartsWith("+ ", StringComparison.Ordinal))
            {
                lines[i] = trimmed[2..];
            }
            else if (trimmed.StartsWith("> ", StringComparison.Ordinal))
            {
                lines[i] = trimmed[2..];
            }
            else if (trimmed.Length > 2 && char.IsDigit(trimmed[0]) && trimmed.Contains(". ", StringComparison.Ordinal)
                && trimmed[..trimmed.IndexOf(". ", StringComparison.Ordinal)].All(char.IsDigit))
            {
                // "12. Buy milk" becomes "Buy milk". "3.5 cm. Next" is kept, because "3.5 cm"
                // before the first ". " is not all digits.
                var dotIndex = trimmed.IndexOf(". ", StringComparison.Ordinal);
                lines[i] = trimmed[(dotIndex + 2)..];
            }
        }

        return string.Join('\n', lines);
    }

    public static string StripUrls(string text)
    {
        var builder = new StringBuilder(text.Length);
        var i = 0;

        while (i < text.Length)
        {
            // Everything from the match up to the next whitespace becomes one '.'. Any word
            // starting with "http" or "www." matches, ignoring case.
            if (LooksLikeUrlStart(text, i))
            {
                while (i < text.Length && !char.IsWhiteSpace(text[i]))
                {
                    i++;
                }
                // The whitespace that ended the link is not consumed, so it still separates the
                // '.' from the next word.
                builder.Append('.');
            }
            else
            {
                builder.Append(text[i]);
                i++;
            }
        }

        return builder.ToString();
    }

    public static string CollapseWhitespace(string text)
    {
        var builder = new StringBuilder(text.Length);
        var previousWasSpace = false;

        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (!previousWasSpace)
                {
                    builder.Append(' ');
                    previousWasSpace = true;
                }
            }
            else
            {
                builder.Append(ch);
                previousWasSpace = false;
            }
        }

        // Trim removes the single space left where the text began or ended with whitespace.
        return builder.ToString().Trim();
    }

    public static string TruncateAtSentence(string text, int maxLength)
    {
        if (text.Length <= maxLength) return text;

        var cutPoint = maxLength;

        // Searches backward only down to just above half the limit. For a limit of 600 it scans
        // indices 599 to 301, and a '.' at 450 returns the first 451 characters.
        for (var i = cutPoint - 1; i > cutPoint / 2; i--)
        {
            if (text[i] is '.' or '!' or '?')
            {
                return text[..(i + 1)].Trim();
            }
        }

        // Used when no sentence end was found; the text is cut at the last space past the halfway
        // point.
        var lastSpace = text.LastIndexOf(' ', cutPoint - 1);
        if (lastSpace > cutPoint / 2)
        {
            return text[..lastSpace].Trim() + "…";
        }

        // The appended '…' can make the result one character longer than maxLength.
        return text[..cutPoint].Trim() + "…";
    }

    private static bool IsLineStart(StringBuilder builder)
    {
        // Reports true when only whitespace lies between the last newline (or the start) and the
        // end, so "  # Title" loses its '#'.
        for (var i = builder.Length - 1; i >= 0; i--)
        {
            var ch = builder[i];
            if (ch == '\n') return true;
            if (!char.IsWhiteSpace(ch)) return false;
        }
        return true;
    }

    private static bool LooksLikeUrlStart(string text, int index)
    {
        // This check runs at every index, so a match may begin inside a word.
        if (index + 4 > text.Length) return false;

        return text.AsSpan(index).StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
               text.AsSpan(index).StartsWith("www.", StringComparison.OrdinalIgnoreCase);
    }
}
