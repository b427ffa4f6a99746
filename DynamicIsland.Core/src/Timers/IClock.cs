using System;

namespace DynamicIsland.Core.Timers;

/// <summary>Source of the current UTC time.</summary>
public interface IClock
{
    /// <summary>
    /// Injecting this lets tests supply a fixed time. Read it once per step when one instant is
    /// needed.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}
