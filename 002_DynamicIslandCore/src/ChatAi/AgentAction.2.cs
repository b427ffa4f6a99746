using System.Text.Json.Serialization;

namespace DynamicIsland.Core.ChatAi;

/// <summary>
/// The closed set of actions the agent may request.
/// </summary>
public enum AgentActionKind
{
    /// <summary>Anything we do not recognise.</summary>
    Unknown,

    /// <summary>
    /// The read-only queries come first, ahead of the actions that change system state.
    /// </summary>
    FindApps,
    SystemInfo,

    OpenApp,
    Media,
    Volume,
    Brightness,
    Mute,
    DarkMode,
    NightLight,
    Timer,
    OpenPage,   // in-app navigation

    OpenFolder,  // open a local folder in Explorer
    OpenUrl,     // open an http(s) URL in the default browser
    PlayMusic,
    CopyText,
    Lock,
}

/// <summary>
/// AllowAlways differs from AllowOnce in that the decision is meant to persist beyond one request.
/// </summary>
public enum AgentConsentDecision
{
    Deny,
    AllowOnce,
    AllowAlways,
}

public enum AgentStepState
{
    Running,
    Done,
    Failed,
}

public enum AgentPhase
{
    Ready,
    Thinking,
    Acting,
    Replying,
    Error,
}

public enum MochiGazePattern
{
    Free,
    Thinking,
    Working,
    Reading,
    Asking,
}

public enum MochiGesture
{
    None,
    Nod,
    Shake,
    Hop,
}
