using System.Globalization;
using DynamicIsland.Core.Providers;

namespace DynamicIsland.Core.Widgets;

/// <summary>One tile of the widgets page: a caption, the main reading and a line under it.</summary>
public sealed record WidgetTile(string Label, string Value, string Detail);

/// <summary>
/// Turns the current readings into the widgets page's tiles, so which tiles appear and how
/// they read is decided without WPF. A reading of -1 means unavailable and drops its tile.
/// </summary>
public static class WidgetBoard
{
    private static readonly CultureInfo Indonesian = CultureInfo.GetCultureInfo("id-ID");

    /// <summary>Tiles for the clock and date, then battery, volume and brightness when available.</summary>
    public static IReadOnlyList<WidgetTile> Build(
        DateTimeOffset now,
        int batteryPercent,
        bool charging,
        int? batterySecondsRemaining,
        int volumePercent,
        bool muted,
        int brightnessPercent)
    {
        var tiles = new List<WidgetTile>
        {
            new("Jam", now.ToString("HH:mm", CultureInfo.InvariantCulture),
                now.ToString("dddd, d MMMM yyyy", Indonesian)),
        };

        if (batteryPercent >= 0)
        {
            var remaining = new BatterySnapshot
            {
                IsAvailable = true,
                Percent = batteryPercent,
                SecondsRemaining = batterySecondsRemaining,
            }.RemainingText;
            var detail = charging ? "Mengisi daya" : remaining.Length > 0 ? $"sisa {remaining}" : "";
            tiles.Add(new WidgetTile("Baterai", $"{batteryPercent}%", detail));
        }

        if (volumePercent >= 0)
        {
            tiles.Add(new WidgetTile("Volume", $"{volumePercent}%", muted ? "Senyap" : ""));
        }

        if (brightnessPercent >= 0)
        {
            tiles.Add(new WidgetTile("Kecerahan", $"{brightnessPercent}%", ""));
        }

        return tiles;
    }
}
