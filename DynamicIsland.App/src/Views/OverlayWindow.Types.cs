/*
 * Defines plain value holders for the overlay window: public row types for launcher, shelf and
 * widget items, private nested types for navigation slots, notification rows and view or level
 * choices, and two immutable frame and geometry snapshots. All data members are auto-properties,
 * mostly required and init-only, so each object must be fully populated at creation.
 */
using DynamicIsland.Core.Animation;
using DynamicIsland.Core.Launcher;
using DynamicIsland.Core.State;
using DynamicIsland.Core.Shelf;
using System.Windows;
using System.Windows.Media;

namespace DynamicIsland.App.Views;

public sealed class LauncherRow
{
    public required string Name { get; init; }
    public required LauncherEntry Entry { get; init; }
}

public sealed class ShelfRow
{
    public required string Title { get; init; }
    public required string Detail { get; init; }
    public required ShelfKind Kind { get; init; }
    public required string Label { get; init; }
    public required string Value { get; init; }
}

public sealed class WidgetRow
{
    public required string Label { get; init; }
    public required string Value { get; init; }
    public required string Detail { get; init; }
}

public partial class OverlayWindow : Window
{
    private sealed partial class NavSlot
    {
        /// <summary>
        /// Each slot starts at the NavDotSlotWidth constant, but the width stays settable per slot.
        /// </summary>
        public double DotSlotWidth { get; set; } = NavDotSlotWidth;
        /// <summary>
        /// Init-only fixes which ScaleTransform a slot holds, yet that WPF object is mutable, so
        /// its scale can still change in place.
        /// </summary>
        public required ScaleTransform DotScale { get; init; }
        public required ScaleTransform IconScale { get; init; }
        public required IslandPage Page { get; init; }
        public double Delay { get; set; }
    }

    /// <summary>
    /// Explicit values keep integer casts stable; Other is 0 and therefore the enum's default.
    /// </summary>
    private enum NotifPlatform { Other = 0, Discord = 1, Telegram = 2 }

    private sealed class NotifRow
    {
        public required NotifPlatform Platform { get; init; }
        public required string Author { get; init; }
        public required string Chat { get; init; }
        public required string Snippet { get; init; }
        /// <summary>
        /// Time alone may be omitted and then reads as an empty string, not null.
        /// </summary>
        public string Time { get; init; } = string.Empty;
        public required string Key { get; init; }
        /// <summary>
        /// Unread is the only settable member here, so read state can change without rebuilding the
        /// row.
        /// </summary>
        public bool Unread { get; set; }
    }

    private enum SmallView { Pet, Clock, Alert, Media }

    private enum LevelTrack { None, Volume, Brightness }
}

/// <summary>
/// Snapshot of the live transition values for one frame.
/// </summary>
internal readonly record struct TransitionSample(
    double Height,
    double MarginLeft,
    double ContentOpacity,
    double TargetHeight);

/// <summary>
/// Immutable snapshot of one pill-geometry state: visible width/height, pill
/// center, window bounds, and the derived top/bottom edges.
/// </summary>
internal readonly record struct PillSnapshot(
    double IslandWidth,
    double IslandHeight,
    double PillCenterX,
    double WindowLeft,
    double WindowWidth,
    NotchAttachment Attachment,
    double PillTop,
    double PillBottom);
