using System.Text.Json.Serialization;

namespace DynamicIsland.Core.ChatAi;

/// <summary>
/// AllowAlways differs from AllowOnce in that the decision is meant to persist beyond one request.
/// </summary>
public enum AgentConsentDecision
{
    Deny,
    AllowOnce,
    AllowAlways,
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
