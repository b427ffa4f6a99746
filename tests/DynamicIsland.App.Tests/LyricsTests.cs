/*
 * Runs LyricsClient against LocalServer. A lookup with synced lyrics must yield timed lines from a
 * correctly built /get query. Instrumental, 404 and 500 answers must each give a document without
 * lines instead of an exception.
 */
using DynamicIsland.App.Services;

namespace DynamicIsland.App.Tests;

public sealed class LyricsTests
{
    [Fact]
    public async Task Synced_lyrics_are_found_as_timed_lines()
    {
        using var server = new LocalServer(context => LocalServer.WriteAsync(context, 200, "application/json",
            "{\"trackName\":\"Lagu\",\"instrumental\":false,\"plainLyrics\":\"satu\\ndua\"," +
            "\"syncedLyrics\":\"[00:01.50] satu\\n[00:04.00] dua\"}"));
        using var client = new LyricsClient(server.BaseUri);

        var doc = await client.FetchAsync("Spotify", "Band & Co", "Lagu", TimeSpan.FromSeconds(200.4));

        // Timestamps [00:01.50] and [00:04.00] become 1.5 s and 4 s, so the lines come from the
        // synced text, not the plain one.
        Assert.Equal([TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(4)], doc.Lines.Select(line => line.At));
        Assert.Equal("dua", doc.Lines[1].Text);
        Assert.Equal("/get", server.Paths.Single());
        // 200.4 seconds is sent as duration=200, "Band & Co" is percent-encoded as
        // Band%20%26%20Co, and the first argument does not appear in the query.
        Assert.Equal("track_name=Lagu&artist_name=Band%20%26%20Co&duration=200", server.Queries.Single());
    }

    [Fact]
    public async Task Instrumental_missing_or_failing_lookup_gives_no_lines()
    {
        using var instrumental = new LocalServer(context => LocalServer.WriteAsync(context, 200, "application/json",
            "{\"instrumental\":true,\"plainLyrics\":null,\"syncedLyrics\":null}"));
        using var missing = new LocalServer(context => LocalServer.WriteAsync(context, 404, "application/json", "{\"code\":404}"));
        using var failing = new LocalServer(context => LocalServer.WriteAsync(context, 500, "text/plain", "rusak"));
        using var first = new LyricsClient(instrumental.BaseUri);
        using var second = new LyricsClient(missing.BaseUri);
        using var third = new LyricsClient(failing.BaseUri);

        var doc = await first.FetchAsync("Spotify", "A", "B", TimeSpan.Zero);
        var notFound = await second.FetchAsync("Spotify", "A", "B", TimeSpan.Zero);
        var failed = await third.FetchAsync("Spotify", "A", "B", TimeSpan.Zero);

        Assert.True(doc.Instrumental);
        Assert.False(doc.HasLines);
        // A 404 gives neither lines nor the instrumental flag.
        Assert.False(notFound.HasLines || notFound.Instrumental);
        Assert.False(failed.HasLines);
    }
}
