using DynamicIsland.Core.State;

namespace DynamicIsland.Core.Navigation;

/// <summary>
/// Decides whether the expanded island's page row shows dots or icons from the pointer's
/// distance. It has two thresholds and a short hold before folding back, so a pointer resting
/// near the edge does not make the row flicker between the two.
/// </summary>
public sealed class NavRowState
{
    /// <summary>At or within this distance (DIP) the row turns into icons at once.</summary>
    private const double ShowDistance = 24;

    /// <summary>Beyond this distance (DIP) the row starts folding back to dots.</summary>
    private const double HideDistance = 56;

    /// <summary>How long the pointer must stay beyond <see cref="HideDistance"/> before dots return.</summary>
    private const double HideDelayMs = 160;

    private double _farForMs;

    /// <summary>True while the row shows icons rather than dots.</summary>
    public bool IconsVisible { get; private set; }

    /// <summary>
    /// Advances the switch by one tick. Off stage the row returns to dots at once. Returns true
    /// when <see cref="IconsVisible"/> flipped.
    /// </summary>
    public bool Step(double distanceDip, bool onStage, double elapsedMs)
    {
        var wasVisible = IconsVisible;
        if (!onStage)
        {
            Reset();
        }
        else if (distanceDip <= ShowDistance)
        {
            IconsVisible = true;
            _farForMs = 0;
        }
        else if (distanceDip > HideDistance)
        {
            _farForMs += Math.Max(0, elapsedMs);
            if (_farForMs >= HideDelayMs)
            {
                IconsVisible = false;
            }
        }
        else
        {
            // Between the thresholds the current mode holds.
            _farForMs = 0;
        }

        return IconsVisible != wasVisible;
    }

    /// <summary>Back to dots with no hold in progress.</summary>
    public void Reset()
    {
        IconsVisible = false;
        _farForMs = 0;
    }
}

/// <summary>The Segoe Fluent Icons glyph shown for each page in the nav row's icon mode.</summary>
public static class NavRowIcons
{
    /// <summary>The glyph for the page; pages without their own icon get a generic one.</summary>
    public static string Glyph(IslandPage page) => page switch
    {
        IslandPage.Clipboard => "\uE77F",
        IslandPage.Music => "\uEC4F",
        IslandPage.Teleprompter => "\uE8A5",
        IslandPage.Lyrics => "\uE7F0",
        IslandPage.Controls => "\uE9E9",
        IslandPage.Devices => "\uE772",
        IslandPage.ChatAi => "\uE8BD",
        IslandPage.Notifications => "\uEA8F",
        IslandPage.Settings => "\uE713",
        IslandPage.Level => "\uE767",
        IslandPage.Launcher => "\uE71D",
        IslandPage.Widgets => "\uECA5",
        IslandPage.Shelf => "\uE8B7",
        _ => "\uE712",
    };
}
