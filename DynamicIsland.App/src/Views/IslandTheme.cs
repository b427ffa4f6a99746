using System.Globalization;
using System.Windows.Media;
using DynamicIsland.Core.Settings;

namespace DynamicIsland.App.Views;

/// <summary>
/// Turns the island's accent strings ("#RRGGBB" from settings and events) and fixed colours into
/// WPF colours and shared, frozen brushes, so every page paints them the same way.
/// </summary>
public static class IslandTheme
{
    /// <summary>
    /// Parses "#RRGGBB". A value that is not one falls back to the default accent, so a bad
    /// setting or event never throws while painting.
    /// </summary>
    public static Color ParseAccent(string hex)
    {
        return TryParse(hex, out Color color)
            ? color
            : TryParse(IslandSettings.DefaultAccentColor, out color) ? color : Colors.White;
    }

    /// <summary>A frozen solid brush, safe to share between elements and threads.</summary>
    public static Brush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static bool TryParse(string? hex, out Color color)
    {
        color = default;
        string value = hex?.Trim() ?? string.Empty;
        if (value.Length != 7 || value[0] != '#'
            || !uint.TryParse(value.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgb))
        {
            return false;
        }

        color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        return true;
    }
}
