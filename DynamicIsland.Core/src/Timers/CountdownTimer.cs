namespace DynamicIsland.Core.Timers;

/// <summary>
/// The system clock, the default <see cref="IClock"/> outside tests.
/// </summary>
public sealed class SystemClock : IClock
{
    public static readonly SystemClock Instance = new();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

/// <summary>
/// A single countdown measured against a clock, so the remaining time stays right however often
/// the host ticks it.
/// </summary>
public sealed class CountdownTimer(IClock? clock = null)
{
    private readonly IClock _clock = clock ?? SystemClock.Instance;
    private DateTimeOffset _endsAtUtc;

    public bool IsRunning { get; private set; }

    public TimeSpan Remaining
    {
        get
        {
            if (!IsRunning)
            {
                return TimeSpan.Zero;
            }

            var left = _endsAtUtc - _clock.UtcNow;
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }
    }

    /// <summary>Starts a new countdown, replacing one that is running.</summary>
    public void Start(TimeSpan duration)
    {
        _endsAtUtc = _clock.UtcNow + duration;
        IsRunning = true;
    }

    public void Cancel() => IsRunning = false;

    /// <summary>True exactly once, when the countdown reaches zero; it then stops.</summary>
    public bool Tick()
    {
        if (!IsRunning || _clock.UtcNow < _endsAtUtc)
        {
            return false;
        }

        IsRunning = false;
        return true;
    }

    /// <summary>"m:ss", counting whole seconds down; minutes go past 59.</summary>
    public static string Format(TimeSpan value)
    {
        var seconds = value > TimeSpan.Zero ? (long)value.TotalSeconds : 0;
        return $"{seconds / 60}:{seconds % 60:00}";
    }
}
