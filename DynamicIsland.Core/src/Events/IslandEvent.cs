namespace DynamicIsland.Core.Events;

/// <summary>
/// One thing that happened and may be shown on the island; the state manager queues, merges and
/// times these out.
/// </summary>
public sealed record IslandEvent
{
    public IslandEventKind Kind { get; init; }
    public EventSource Source { get; init; }
    public EventPriority Priority { get; init; }
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";

    /// <summary>Null means the default glyph for the kind.</summary>
    public string? Glyph { get; init; }

    /// <summary>Null means the default accent; a "#RRGGBB" value tints the event.</summary>
    public string? Accent { get; init; }

    /// <summary>Null means the per-kind default display time.</summary>
    public TimeSpan? Duration { get; init; }

    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Events with the same source and kind replace one another in the queue, so a run of volume
    /// or track updates shows only the newest. Notifications and messages are each their own
    /// news, so only an exact repeat replaces one; the others queue (and a flood of them trips
    /// the overload notice). A timer's finish replaces its running card, as its cancel does.
    /// </summary>
    public string CoalesceKey => Kind switch
    {
        IslandEventKind.Notification or IslandEventKind.SocialMessage => $"{Source}:{Kind}:{Title}\u001F{Detail}",
        IslandEventKind.TimerFinished => $"{Source}:{IslandEventKind.TimerUpdated}",
        _ => $"{Source}:{Kind}",
    };
}
