using System.Net;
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

        Assert.Equal([TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(4)], doc.Lines.Select(line => line.At));
        Assert.Equal("dua", doc.Lines[1].Text);
        Assert.Equal("/get", server.Paths.Single());
        Assert.Equal("track_name=Lagu&artist_name=Band%20%26%20Co&duration=200", Query(server));
    }

    [Fact]
    public async Task Missing_track_gives_an_empty_document()
    {
        using var server = new LocalServer(context => LocalServer.WriteAsync(context, 404, "application/json", "{\"code\":404}"));
        using var client = new LyricsClient(server.BaseUri);

        var doc = await client.FetchAsync("Spotify", "Siapa", "Tidak Ada", TimeSpan.Zero);

        Assert.False(doc.HasLines);
        Assert.False(doc.Instrumental);
    }

    [Fact]
    public async Task Instrumental_record_and_server_failure_give_no_lines()
    {
        using var instrumental = new LocalServer(context => LocalServer.WriteAsync(context, 200, "application/json",
            "{\"instrumental\":true,\"plainLyrics\":null,\"syncedLyrics\":null}"));
        using var failing = new LocalServer(context => LocalServer.WriteAsync(context, 500, "text/plain", "rusak"));

        using var first = new LyricsClient(instrumental.BaseUri);
        using var second = new LyricsClient(failing.BaseUri);
        var doc = await first.FetchAsync("Spotify", "A", "B", TimeSpan.Zero);
        var failed = await second.FetchAsync("Spotify", "A", "B", TimeSpan.Zero);

        Assert.True(doc.Instrumental);
        Assert.False(doc.HasLines);
        Assert.False(failed.HasLines);
    }

    private static string Query(LocalServer server) => server.Queries.Single();
}
