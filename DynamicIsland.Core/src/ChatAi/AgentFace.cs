using DynamicIsland.Core.Robot;

namespace DynamicIsland.Core.ChatAi;

/// <summary>
/// Decides what expression Mochi's face holds. Pure on purpose, so the
/// phase-to-expression map is testable and stays in one place.
/// </summary>
public static class AgentFace
{
    /// <summary>The face for a turn's current phase.</summary>
    public static MochiMood ForPhase(AgentPhase phase) => phase switch
    {
        AgentPhase.Thinking => MochiMood.Thinking,
        AgentPhase.Acting => MochiMood.Excited,
        AgentPhase.Replying => MochiMood.Laugh,
        AgentPhase.Error => MochiMood.Sad,
        _ => MochiMood.Happy
    };

    /// <summary>The face while an action runs: looking reads as thinking, anything else as busy.</summary>
    public static MochiMood ForAction(AgentAction action)
        => action.IsLook ? MochiMood.Thinking : MochiMood.Excited;

    /// <summary>The face once a step has finished.</summary>
    public static MochiMood ForStepResult(AgentStepState state) => state switch
    {
        AgentStepState.Done => MochiMood.Happy,
        AgentStepState.Failed => MochiMood.Surprised,
        _ => MochiMood.Thinking
    };

    /// <summary>Whether a phase is one where the face should be animating.</summary>
    public static bool IsWorking(AgentPhase phase) => phase is AgentPhase.Thinking
        or AgentPhase.Acting or AgentPhase.Replying;
}
