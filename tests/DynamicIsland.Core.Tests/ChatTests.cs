/*
 * Checks the chat stream plumbing: the server-sent events parser that keeps partial lines and
 * bytes between Feed calls, JSON conversion of chat messages with trimming and fallbacks, the
 * reconnect backoff and which HTTP statuses are retried. Feed may be called repeatedly with
 * arbitrary splits, and Complete must be called last to flush an event that lacks its closing
 * blank line.
 */
using System.Text;
using DynamicIsland.Core.Chat;

namespace DynamicIsland.Core.Tests;

public sealed class ChatTests
{
    [Fact]
    public void SseParserKeepsStateAcrossChunks()
    {
        var parser = new ServerSentEventParser();
        // The input mixes CRLF and LF endings, a comment line starting with ':', and a final event
        // with no blank line; the split falls right after 0xC3, the first byte of the two-byte
        // UTF-8 é, so the parser must keep the partial character.
        var bytes = Encoding.UTF8.GetBytes("event: reply\r\ndata: caf\u00e9\ndata: two\r\n\r\n: note\ndata: tail");
        var split = Array.IndexOf(bytes, (byte)0xC3) + 1;

        var events = parser.Feed(bytes.AsSpan(0, split)).ToList();
        Assert.Empty(events);
        Assert.True(parser.HasPartial);
        events.AddRange(parser.Feed(bytes.AsSpan(split)));
        // Complete flushes the unterminated last event under the default message type, and several
        // data lines join with \n.
        events.AddRange(parser.Complete());

        Assert.Equal(new[]
        {
            new ServerSentEvent("reply", "caf\u00e9\ntwo"),
            new ServerSentEvent(ChatWireFormat.MessageEvent, "tail"),
        }, events);
    }

    [Fact]
    public void SseParserDropsOverlongLines()
    {
        // A data line longer than MaxLineLength 8 is dropped along with its event, and parsing
        // continues with the next one.
        var parser = new ServerSentEventParser { MaxLineLength = 8 };

        var events = parser.Feed(Encoding.UTF8.GetBytes("data: 0123456789\n\ndata: ok\n\n"));

        Assert.Equal(new ServerSentEvent("message", "ok"), Assert.Single(events));
    }

    [Fact]
    public void WireFormatRoundTripsSanitizedMessage()
    {
        // sentAt is truncated to whole milliseconds so it compares equal after the round trip.
        var sentAt = DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds());
        // Id and sender are trimmed, space runs collapse, and three CRLF breaks shrink to a single
        // blank line; the platform is written by name and no channel field appears.
        var message = new ChatMessage(" m1 ", ChatPlatform.Discord, " rina ", "halo   semua\r\n\r\n\r\nya", sentAt);

        var json = ChatWireFormat.Serialize(message);

        Assert.Contains("\"platform\":\"Discord\"", json);
        Assert.DoesNotContain("channel", json);
        Assert.True(ChatWireFormat.TryDeserialize(json, out var read, out var error));
        Assert.Null(error);
        Assert.Equal(new ChatMessage("m1", ChatPlatform.Discord, "rina", "halo semua\n\nya", sentAt), read);
        Assert.Equal("Discord", read.PlatformLabel);
    }

    /// <summary>
    /// Every bad payload fails with the shared Empty message and some error; truncated JSON only
    /// checks that an error is set.
    /// </summary>
    [Theory]
    [InlineData("", "payload kosong")]
    [InlineData("null", "payload null")]
    [InlineData("{\"text\":\"  \"}", "pesan tanpa teks")]
    [InlineData("{\"text\":", null)]
    public void WireFormatRejectsEmptyOrBrokenPayloads(string json, string? expected)
    {
        Assert.False(ChatWireFormat.TryDeserialize(json, out var message, out var error));
        Assert.Same(ChatWireFormat.Empty, message);
        Assert.NotNull(error);
        if (expected is not null) Assert.Equal(expected, error);
    }

    [Fact]
    public void WireFormatFallsBackOnUnknownPlatformAndBadTime()
    {
        // An unknown platform name maps to Unknown labelled Chat, and a sentAt of 1 ms after the
        // epoch is replaced by a time within the last minute.
        Assert.True(ChatWireFormat.TryDeserialize("{\"platform\":\"Myspace\",\"text\":\"hi\",\"sentAt\":1}", out var read, out _));

        Assert.Equal(ChatPlatform.Unknown, read.Platform);
        Assert.Equal("Chat", read.PlatformLabel);
        Assert.True(read.SentAt > DateTimeOffset.UtcNow.AddMinutes(-1));
    }

    [Fact]
    public void ReconnectBacksOffToCeilingAndResets()
    {
        // With jitter off, delays double per failure from 1 s: 1, 2, 4, 8, 16, 32, then 64 is held
        // at the 60 s ceiling.
        var policy = new ReconnectPolicy { Jitter = 0 };
        var delays = new List<double>();
        for (var i = 0; i < 8; i++)
        {
            delays.Add(policy.NextDelay().TotalSeconds);
            policy.RecordFailure();
        }

        Assert.Equal(new double[] { 1, 2, 4, 8, 16, 32, 60, 60 }, delays);
        Assert.True(policy.IsAtCeiling);
        policy.Reset();
        Assert.Equal(TimeSpan.FromSeconds(1), policy.NextDelay());

        // With default jitter and a seeded Random, the first delay lands between 1 and 1.2 s.
        var jittered = new ReconnectPolicy().NextDelay(new Random(7)).TotalSeconds;
        Assert.InRange(jittered, 1, 1.2);
    }

    [Fact]
    public void ConfigurationErrorsAreNotRetried()
    {
        // 401 is not retried, while 503, 429, 408 and a missing status are; Describe names the
        // HTTP code, or gives a fixed disconnect message for null.
        Assert.False(RetryDecision.ShouldRetry(401));
        Assert.True(RetryDecision.ShouldRetry(503));
        Assert.True(RetryDecision.ShouldRetry(429));
        Assert.True(RetryDecision.ShouldRetry(408));
        Assert.True(RetryDecision.ShouldRetry(null));
        Assert.Contains("HTTP 401", RetryDecision.Describe(401));
        Assert.Equal("Koneksi ke server chat terputus", RetryDecision.Describe(null));
    }
}
