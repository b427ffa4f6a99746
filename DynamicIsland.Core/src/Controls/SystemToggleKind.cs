/*
 * Names the three on/off system settings: mute, dark mode and night light.
 */
using System.Text.Json.Serialization;

namespace DynamicIsland.Core.Controls;

public enum SystemToggleKind
{
    Mute,
    DarkMode,
    NightLight,
}
