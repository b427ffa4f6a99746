using System.Globalization;
using System.Text.RegularExpressions;

namespace DynamicIsland.Core.Music;

/// <summary>One synced lyric line and the playback position at which it starts.</summary>
public readonly record struct LyricLine(TimeSpan At, string Text);

/// <summary>
/// The lyrics found for a track: timed lines when the source has synced lyrics, plain lines
/// otherwise, and whether the track is instrumental. Not found is an empty document, never null.
/// </summary>
public sealed partial record LyricDocument(IReadOnlyList<LyricLine> Lines, IReadOnlyList<string> PlainLines, bool Instrumental)
{
    /// <summary>No lyrics at all.</summary>
    public static LyricDocument Empty { get; } = new([], [], false);

    /// <summary>True when there is anything to list, timed or plain.</summary>
    public bool HasLines => Lines.Count > 0 || PlainLines.Count > 0;

    /// <summary>
    /// Reads synced lyrics in LRC form ("[mm:ss.xx] text", several stamps allowed per line) into
    /// lines sorted by time, plus the plain text's non-blank lines. Lines without a valid stamp,
    /// such as "[ar:...]" tags, are skipped.
    /// </summary>
    public static LyricDocument FromLrc(string? synced, string? plain, bool instrumental)
    {
        var lines = new List<LyricLine>();
        foreach (var raw in SplitLines(synced))
        {
            var rest = raw.Trim();
            var stamps = new List<TimeSpan>();
            Match match;
            while ((match = StampPattern().Match(rest)).Success)
            {
                var minutes = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                var seconds = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                if (seconds >= 60)
                {
                    break;
                }

                stamps.Add(TimeSpan.FromMinutes(minutes) + TimeSpan.FromSeconds(seconds));
                rest = rest[match.Length..];
            }

            var text = rest.Trim();
            lines.AddRange(stamps.Select(at => new LyricLine(at, text)));
        }

        // A stable sort keeps lines sharing a stamp in their written order.
        var sorted = lines.OrderBy(line => line.At).ToArray();
        var plainLines = SplitLines(plain).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        return new LyricDocument(sorted, plainLines, instrumental);
    }

    private static string[] SplitLines(string? text)
    {
        return string.IsNullOrEmpty(text) ? [] : text.Split('\n');
    }

    [GeneratedRegex(@"^\[(\d{1,3}):(\d{1,2}(?:\.\d{1,3})?)\]")]
    private static partial Regex StampPattern();
}
