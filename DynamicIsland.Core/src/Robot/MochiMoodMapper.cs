using System;
using DynamicIsland.Core.Events;
using DynamicIsland.Core.State;

namespace DynamicIsland.Core.Robot;

/// <summary>
/// Maps moments in the island's life to the mood Mochi wears for them. Every mapping
/// is a pure function — no clock, no animation value, no host — so a test can pin the exact mood
/// an event produces. Each reaction is brief; Mochi otherwise holds the island's steady state
/// (<see cref="FromShape"/>).
/// </summary>
public static class MochiMoodMapper
{
    /// <summary>
    /// The mood a one-shot reaction wears, given the event that triggered it.
    /// </summary>
    public static MochiMood FromEvent(IslandEvent evt)
    {
        // A null event throws instead of falling through to the default Happy mood.
        ArgumentNullException.ThrowIfNull(evt);

        // Kinds not listed below fall back to Happy, so a newly added IslandEventKind shows Happy
        // until it gets its own mapping. Several kinds share a mood on purpose, such as both
        // privacy alerts mapping to Angry and both control changes to Blink; changing one of a
        // pair leaves the other as it is.
        return evt.Kind switch
        {
            // Music starts.
            IslandEventKind.MediaStarted => MochiMood.Happy,

            // A new beat — a quick laugh as he moves on.
            IslandEventKind.MediaTrackChanged => MochiMood.Laugh,

            // He stops where the music did.
            IslandEventKind.MediaPaused => MochiMood.Sleepy,

            // A control surfaces and confirms.
            IslandEventKind.VolumeChanged => MochiMood.Blink,

            // A control surfaces and confirms.
            IslandEventKind.BrightnessChanged => MochiMood.Blink,

            // Power arrives.
            IslandEventKind.BatteryCharging => MochiMood.Surprised,

            // He worries about the charge.
            IslandEventKind.BatteryLow => MochiMood.Thinking,

            // An ordinary alert.
            IslandEventKind.Notification => MochiMood.Laugh,

            // A personal message.
            IslandEventKind.SocialMessage => MochiMood.Love,

            // Something is watching.
            IslandEventKind.PrivacyCamera => MochiMood.Angry,

            // Something is listening.
            IslandEventKind.PrivacyMicrophone => MochiMood.Angry,

            // He is racing to keep up.
            IslandEventKind.SystemOverloaded => MochiMood.Excited,

            // The countdown ended.
            IslandEventKind.TimerFinished => MochiMood.Surprised,

            // He comes alive to meet the user.
            IslandEventKind.UserExpand => MochiMood.Happy,

            // He is sorry to see the user go.
            IslandEventKind.UserCollapse => MochiMood.Sad,

            // Attentive — standing by.
            IslandEventKind.AssistantListening => MochiMood.Surprised,

            // He considers the request.
            IslandEventKind.AssistantThinking => MochiMood.Thinking,

            // He answers.
            IslandEventKind.AssistantReply => MochiMood.Happy,

            // Something went wrong.
            IslandEventKind.AssistantError => MochiMood.Sad,

            _ => MochiMood.Happy,
        };
    }

    /// <summary>
    /// The mood the island's steady state wears, given its current shape — what Mochi
    /// converges to once a reaction's hold lapses.
    /// </summary>
    public static MochiMood FromShape(IslandShape shape) => shape switch
    {
        IslandShape.Hidden => MochiMood.Sleepy,
        IslandShape.Expanded => MochiMood.Happy,
        IslandShape.Compact => MochiMood.Surprised,
        _ => MochiMood.Happy,
    };

    /// <summary>
    /// The mood Mochi returns to when nothing more is demanded.
    /// </summary>
    public static MochiMood Idle => MochiMood.Happy;
}
