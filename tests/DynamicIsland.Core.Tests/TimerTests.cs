/*
 * Tests CountdownTimer against a fake clock whose time the test sets directly, so Tick results
 * depend only on how far the clock was moved.
 */
using DynamicIsland.Core.Timers;

namespace DynamicIsland.Core.Tests;

public sealed class TimerTests
{
    private sealed class FakeClock : IClock
    {
        public DateTimeOffset UtcNow { get; set; } = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    }

    [Fact]
    public void CountdownFinishesOnceAtZero()
    {
        var clock = new FakeClock();
        var timer = new CountdownTimer(clock);
        timer.Start(TimeSpan.FromSeconds(90));

        clock.UtcNow += TimeSpan.FromSeconds(30.5);
        Assert.False(timer.Tick());
        // 90 s minus 30.5 s leaves 59.5 s, which is shown as 0:59.
        Assert.Equal("0:59", CountdownTimer.Format(timer.Remaining));

        clock.UtcNow += TimeSpan.FromMinutes(1);
        // Passing zero makes Tick report the finish once. Later ticks return false, and the timer
        // stops at zero remaining.
        Assert.True(timer.Tick());
        Assert.False(timer.Tick());
        Assert.False(timer.IsRunning);
        Assert.Equal(TimeSpan.Zero, timer.Remaining);
    }

    [Fact]
    public void CancelledCountdownNeverFinishes()
    {
        var clock = new FakeClock();
        var timer = new CountdownTimer(clock);
        timer.Start(TimeSpan.FromSeconds(5));

        // After cancelling, even a clock moved well past the end does not report a finish.
        timer.Cancel();
        clock.UtcNow += TimeSpan.FromSeconds(10);

        Assert.False(timer.Tick());
        Assert.False(timer.IsRunning);
    }
}
