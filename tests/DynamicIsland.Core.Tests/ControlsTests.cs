/*
 * Checks that the system toggle catalog is filtered by a support predicate while keeping its fixed
 * order of mute, dark mode and night light, each with its display label.
 */
using DynamicIsland.Core.Controls;

namespace DynamicIsland.Core.Tests;

public sealed class ControlsTests
{
    [Fact]
    public void AvailableListsSupportedTogglesInCatalogOrder()
    {
        var all = SystemToggles.Available(_ => true);
        Assert.Equal(
            [new SystemToggle(SystemToggleKind.Mute, "Senyap"), new SystemToggle(SystemToggleKind.DarkMode, "Mode gelap"),
             new SystemToggle(SystemToggleKind.NightLight, "Cahaya malam")],
            all);

        // Dropping one kind removes only that entry, and the rest keep catalog order.
        var withoutNightLight = SystemToggles.Available(kind => kind != SystemToggleKind.NightLight);
        Assert.Equal([SystemToggleKind.Mute, SystemToggleKind.DarkMode], withoutNightLight.Select(t => t.Kind));
    }
}
