namespace DynamicIsland.Core.Teleprompter;

/// <summary>High-level teleprompter FSM state.</summary>
public enum TeleprompterState
{
    /// <summary>
    /// Idle is zero, so it is the default before any transition.
    /// </summary>
    Idle,
    CountingDown,
    Running,
    Paused,
}
