/*
 * Checks LRC lyric parsing into sorted timed lines and plain lyric cleanup, including skipping
 * malformed stamps and handling missing text.
 */
using DynamicIsland.Core.Music;

namespace DynamicIsland.Core.Tests;

public sealed class MusicTests
{
    [Fact]
    public void SyncedLyricsBecomeTimedLinesInOrder()
    {
        // The [ar:] tag is skipped, one line with two stamps yields two lines, lines sort by time,
        // and a stamp with no text keeps an empty line; plain lyrics are trimmed and blank lines
        // dropped.
        const string lrc = "[ar:Artis]\n[00:12.50] Kedua\r\n[00:03.00][01:05.25]Pertama dan ulang\n[00:20.00]\n";

        var doc = LyricDocument.FromLrc(lrc, "Pertama\n\n  Kedua  \n", instrumental: false);

        Assert.True(doc.HasLines);
        Assert.Equal(
            [
                new LyricLine(TimeSpan.FromSeconds(3), "Pertama dan ulang"),
                new LyricLine(TimeSpan.FromSeconds(12.5), "Kedua"),
                new LyricLine(TimeSpan.FromSeconds(20), ""),
                new LyricLine(TimeSpan.FromSeconds(65.25), "Pertama dan ulang"),
            ],
            doc.Lines);
        Assert.Equal(["Pertama", "Kedua"], doc.PlainLines);
    }

    [Fact]
    public void MalformedLinesAreSkippedAndNoTextHasNoLines()
    {
        // A non-digit minute, 75 seconds and an unstamped line are skipped, leaving only the valid
        // line; null text yields no lines.
        var doc = LyricDocument.FromLrc("[0a:12.00] rusak\n[00:75.00] detik salah\nteks tanpa stempel\n[00:01.00] baik",
            null, instrumental: false);

        Assert.Equal([new LyricLine(TimeSpan.FromSeconds(1), "baik")], doc.Lines);
        Assert.False(LyricDocument.FromLrc(null, null, instrumental: true).HasLines);
    }
}
