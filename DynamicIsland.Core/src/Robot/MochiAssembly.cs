namespace DynamicIsland.Core.Robot;

/// <summary>
/// Values are explicit, so they keep their numbers if members are reordered; None = 0 is what an
/// unset field holds.
/// </summary>
public enum MochiMotion
{
    None = 0,
    Shake = 1,
    Pulse = 2,
    Sway = 3,
    Jitter = 4,
}

/// <summary>Abstract contract for view implementations (WPF/WinUI).</summary>
public interface IMochiView
{
    void SetMood(MochiMood mood);
    /// <summary>
    /// A reaction reuses the mood set rather than its own type, so any mood can be played as a
    /// one-off.
    /// </summary>
    void PlayReaction(MochiMood reaction);
    void SetPalette(MochiPalette palette);
    bool Enabled { get; set; }
}

/// <summary>Moods that drive the robot's face and reactions.</summary>
public enum MochiMood
{
    Happy,
    Blink,
    Laugh,
    Surprised,
    Thinking,
    Angry,
    Sad,
    Love,
    Excited,
    Sleepy,
}

/// <summary>Visual theme.</summary>
public enum MochiPalette
{
    Black,
    Cream,
}
