namespace DynamicIsland.Core.Controls;

/// <summary>One on/off system setting offered on the controls page, with its on-screen label.</summary>
public sealed record SystemToggle(SystemToggleKind Kind, string Label);

/// <summary>
/// The fixed catalog of system toggles, so the page and the checks list them in one order with
/// one set of labels.
/// </summary>
public static class SystemToggles
{
    private static readonly SystemToggle[] All =
    [
        new(SystemToggleKind.Mute, "Senyap"),
        new(SystemToggleKind.DarkMode, "Mode gelap"),
        new(SystemToggleKind.NightLight, "Cahaya malam"),
    ];

    /// <summary>The catalog entries this machine supports, in catalog order.</summary>
    public static IReadOnlyList<SystemToggle> Available(Func<SystemToggleKind, bool> isSupported)
    {
        return All.Where(toggle => isSupported(toggle.Kind)).ToArray();
    }
}
