using DynamicIsland.Core.Settings;

namespace DynamicIsland.Core.State;

/// <summary>Logical page currently shown inside the expanded island.</summary>
public enum IslandPage
{
    Clipboard,
    Music,
    Teleprompter,
    Lyrics,
    Controls,
    Devices,
    ChatAi,
    Notifications,
    Settings,
    /// <summary>
    /// Numbering jumps here: 9 is never used, and Launcher through Generic become 11 to 14.
    /// Inserting members above this shifts only those before Level.
    /// </summary>
    Level = 10,
    Launcher,
    Widgets,
    Shelf,
    Generic,
}

/// <summary>Island visual shape — independent of hover/timeout logic.</summary>
public enum IslandShape
{
    Hidden,
    Idle,
    Compact,
    Expanded,
}
