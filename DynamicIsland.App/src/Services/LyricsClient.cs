using System.Net;
using System.Net.Http;
using System.Text.Json;
using DynamicIsland.Core.Music;

namespace DynamicIsland.App.Services;

/// <summary>
/// Looks up the lyrics of the playing track for the music page in LRCLIB, a free public lyrics
/// database whose records carry synced LRC text, plain text and an instrumental flag. Any miss
/// or failure is an empty document, so the page simply says no lyrics were found.
/// </summary>
public sealed class LyricsClient : IDisposable
{
    /// <summary>Base address of the public lyrics service.</summary>
    public const string ServiceAddress = "https://lrclib.net/api/";

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;

    public LyricsClient()
        : this(new Uri(ServiceAddress))
    {
    }

    /// <summary>Uses another service address with the same API.</summary>
    public LyricsClient(Uri serviceAddress)
    {
        _http = new HttpClient { BaseAddress = serviceAddress, Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DynamicIsland/" + typeof(LyricsClient).Assembly.GetName().Version);
    }

    /// <summary>The track's lyrics; <see cref="LyricDocument.Empty"/> when not found or on failure.</summary>
    public async Task<LyricDocument> FetchAsync(string sourceApp, string artist, string title, TimeSpan duration)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return LyricDocument.Empty;
        }

        // The duration narrows the match to the right release; it is left out when the player
        // reported none.
        var query = "get?track_name=" + Uri.EscapeDataString(title.Trim())
                    + "&artist_name=" + Uri.EscapeDataString((artist ?? string.Empty).Trim())
                    + (duration > TimeSpan.Zero ? "&duration=" + (int)Math.Round(duration.TotalSeconds) : string.Empty);
        try
        {
            using var response = await _http.GetAsync(query).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return LyricDocument.Empty;
            }
            if (!response.IsSuccessStatusCode)
            {
                Log.Warn($"Lirik ({sourceApp}) gagal: HTTP {(int)response.StatusCode}");
                return LyricDocument.Empty;
            }

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var record = JsonSerializer.Deserialize<LyricRecord>(body, Options);
            return record is null
                ? LyricDocument.Empty
                : LyricDocument.FromLrc(record.SyncedLyrics, record.PlainLyrics, record.Instrumental);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Warn($"Lirik ({sourceApp}) gagal: {ex.Message}");
            return LyricDocument.Empty;
        }
    }

    public void Dispose() => _http.Dispose();

    private sealed record LyricRecord(string? SyncedLyrics, string? PlainLyrics, bool Instrumental);
}
