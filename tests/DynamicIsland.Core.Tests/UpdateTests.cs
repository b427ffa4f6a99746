/*
 * Checks that an update check is due with no previous check or once a full day has passed.
 */
using DynamicIsland.Core.Update;

namespace DynamicIsland.Core.Tests;

public sealed class UpdateTests
{
    [Fact]
    public void CheckIsDueWhenNeverCheckedOrADayHasPassed()
    {
        var now = new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);

        Assert.True(UpdateSchedule.IsDue(null, now));
        // 23 hours is not enough, but exactly 24 hours is due.
        Assert.False(UpdateSchedule.IsDue(now.AddHours(-23), now));
        Assert.True(UpdateSchedule.IsDue(now.AddDays(-1), now));
    }
}
