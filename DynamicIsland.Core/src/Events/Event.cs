/*
 * Enums describing island events: what happened, how urgent it is and which part of the system
 * produced it. The kinds cover media, volume, brightness, battery, notifications, privacy,
 * messages, timers, user gestures and assistant states.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DynamicIsland.Core.Events;

public enum IslandEventKind
{
    MediaStarted,
    MediaTrackChanged,
    MediaPaused,
    VolumeChanged,
    BrightnessChanged,
    BatteryCharging,
    BatteryLow,
    Notification,
    PrivacyCamera,
    PrivacyMicrophone,
    SocialMessage,
    TimerFinished,
    SystemOverloaded,
    UserExpand,
    UserCollapse,
    AssistantListening,
    AssistantThinking,
    AssistantReply,
    AssistantError,
    /// <summary>A running countdown's remaining time changed; the finished countdown stays TimerFinished.</summary>
    TimerUpdated,
}

public enum EventPriority
{
    /// <summary>
    /// Explicit values make priorities compare numerically, with Passive lowest and SystemAlert
    /// highest.
    /// </summary>
    Passive = 0,
    UserInteraction = 1,
    SystemAlert = 2,
}

public enum EventSource
{
    System,
    Media,
    Volume,
    Brightness,
    Battery,
    Notification,
    Privacy,
    Social,
    User,
    Assistant,
}
