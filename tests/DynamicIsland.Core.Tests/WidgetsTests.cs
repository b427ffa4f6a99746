/*
 * Tests WidgetBoard.Build, which turns clock, battery, volume and brightness readings into
 * labelled tiles and drops tiles whose reading is -1.
 */
using DynamicIsland.Core.Widgets;

namespace DynamicIsland.Core.Tests;

public sealed class WidgetsTests
{
    /// <summary>
    /// Fixed time with a +7 offset, so the clock tile shows the local 12:05.
    /// </summary>
    private static readonly DateTimeOffset Noon = new(2026, 12, 14, 12, 5, 0, TimeSpan.FromHours(7));

    [Fact]
    public void BuildShowsEveryAvailableReading()
    {
        // 5400 seconds of battery is rendered as 1 hour 30 minutes, and the muted flag puts the
        // mute detail on the volume tile.
        var tiles = WidgetBoard.Build(Noon, 76, charging: false, batterySecondsRemaining: 5400, 40, muted: true, 65);

        Assert.Equal(["Jam", "Baterai", "Volume", "Kecerahan"], tiles.Select(t => t.Label));
        Assert.Equal("12:05", tiles[0].Value);
        Assert.Equal(new WidgetTile("Baterai", "76%", "sisa 1 jam 30 menit"), tiles[1]);
        Assert.Equal(new WidgetTile("Volume", "40%", "Senyap"), tiles[2]);
        Assert.Equal("65%", tiles[3].Value);
    }

    [Fact]
    public void UnavailableReadingsDropTheirTiles()
    {
        // Passing -1 readings and no battery time leaves only the clock tile.
        var tiles = WidgetBoard.Build(Noon, -1, charging: false, batterySecondsRemaining: null, -1, muted: false, -1);
        Assert.Equal(["Jam"], tiles.Select(t => t.Label));

        // While charging, the battery detail shows the charging text instead of time left, and a
        // brightness of 0 still counts as a reading.
        var charging = WidgetBoard.Build(Noon, 50, charging: true, batterySecondsRemaining: null, -1, muted: false, 0);
        Assert.Equal("Mengisi daya", charging[1].Detail);
        Assert.Equal(["Jam", "Baterai", "Kecerahan"], charging.Select(t => t.Label));
    }
}
