/*
 * Tests script preparation and the player's state machine. Scripts are normalized, counted and
 * timed. The player counts down, scrolls at a speed derived from word count and layout, pauses,
 * and stops itself at the end. Tick takes elapsed seconds and reports whether the player advanced.
 */
using DynamicIsland.Core.Teleprompter;

namespace DynamicIsland.Core.Tests;

public sealed class TeleprompterTests
{
    [Fact]
    public void ScriptIsNormalizedCountedAndTimed()
    {
        // Both CRLF and lone CR become LF, and outer spaces are trimmed.
        var text = TeleprompterScript.Normalize("  satu dua\r\ntiga\rempat  ");
        var settings = new TeleprompterSettings { WordsPerMinute = 120 };

        Assert.Equal("satu dua\ntiga\nempat", text);
        Assert.Equal(4, TeleprompterScript.CountWords(text));
        // Four words at 120 words per minute take 4 / 120 min = 2 s.
        Assert.Equal(TimeSpan.FromSeconds(2), TeleprompterScript.EstimateDuration(text, settings));
        Assert.Equal("1:05", TeleprompterScript.FormatDuration(TimeSpan.FromSeconds(65)));
        Assert.True(TeleprompterScript.IsEmpty(" \n "));
        // Over-long input is cut to MaxLength.
        Assert.Equal(TeleprompterScript.MaxLength, TeleprompterScript.Normalize(new string('a', 25000)).Length);
        Assert.True(TeleprompterScript.IsAtLimit(new string('a', TeleprompterScript.MaxLength)));
    }

    [Fact]
    public void PlayerCountsDownScrollsAndPauses()
    {
        var player = new TeleprompterPlayer(new TeleprompterSettings { WordsPerMinute = 60, CountdownSeconds = 2 });
        player.SetWordCount(10);
        player.SetLayout(1000, 200);

        player.Start();
        Assert.Equal(TeleprompterState.CountingDown, player.State);
        Assert.Equal("2", player.CountdownLabel);
        // Pausing and resuming during the countdown returns to counting down, not to running.
        player.Pause();
        player.Resume();
        Assert.Equal(TeleprompterState.CountingDown, player.State);
        // After 1.5 s of a 2 s countdown, 0.5 s is left and shown as 1, and another second ends
        // the countdown.
        Assert.True(player.Tick(1.5));
        Assert.Equal("1", player.CountdownLabel);
        Assert.True(player.Tick(1));
        Assert.Equal(TeleprompterState.Running, player.State);

        // Ten words at 60 wpm take 10 s, and the expected 100 dip/s matches the 1000 layout value
        // over those 10 s. Two seconds then scroll 200.
        Assert.Equal(100, player.ScrollSpeedDipPerSecond);
        Assert.True(player.Tick(2));
        Assert.Equal(200, player.ScrollOffset);
        // Progress 0.25 fits 200 over 1000 - 200 = 800.
        Assert.Equal(0.25, player.Progress);

        player.Pause();
        // A paused player does not advance.
        Assert.False(player.Tick(1));
        player.Resume();
        Assert.Equal(TeleprompterState.Running, player.State);
    }

    [Fact]
    public void PlayerStopsItselfAtTheEnd()
    {
        var player = new TeleprompterPlayer(new TeleprompterSettings { WordsPerMinute = 60, CountdownSeconds = 0 });
        player.SetWordCount(10);
        player.SetLayout(1000, 200);
        player.Start();

        // Nine seconds at 100 dip/s overshoot the end, so the player returns to idle, marked
        // finished, with progress 1.
        Assert.True(player.Tick(9));

        Assert.Equal(TeleprompterState.Idle, player.State);
        Assert.True(player.IsFinished);
        Assert.Equal(1, player.Progress);

        // Starting again clears the finished flag and rewinds the scroll.
        player.Start();
        Assert.False(player.IsFinished);
        Assert.Equal(0, player.ScrollOffset);
    }
}
