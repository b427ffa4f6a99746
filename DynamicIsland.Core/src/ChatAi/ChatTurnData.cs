/*
 * Converts live agent sessions into plain records that the history file can serialize. From copies
 * each step and reduces its state to two flags. It also replaces a null request or attachment list
 * with an empty value. For the draft text, it prefers the caller's override, then the session
 * error when the phase is Error, and otherwise the session draft. Empty builds a turn with no
 * steps in the Ready phase.
 */
namespace DynamicIsland.Core.ChatAi;

/// <summary>
/// Serializable agent step and chat turn used by the local history file.
/// They are built from <see cref="AgentSession"/> instances instead of
/// storing the sessions themselves.
/// </summary>
public sealed record AgentStepData(string Text, bool Ok, string Detail, bool Running = false);

public sealed record ChatTurnData(
    string Request,
    IReadOnlyList<ChatAttachment> Attachments,
    IReadOnlyList<AgentStepData> Steps,
    string Draft,
    AgentPhase Phase,
    DateTimeOffset At)
{
    public static ChatTurnData Empty(string request, DateTimeOffset at)
        => new(request ?? string.Empty, Array.Empty<ChatAttachment>(), Array.Empty<AgentStepData>(), string.Empty, AgentPhase.Ready, at);

    public static ChatTurnData From(string request, IReadOnlyList<ChatAttachment> attachments, AgentSession session, DateTimeOffset at, string? draftOverride = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Ok is true only for Done and Running is true only for Running, so any other step state
        // stores both flags as false.
        var steps = session.Steps
            .Select(step => new AgentStepData(
                step.Text,
                step.State == AgentStepState.Done,
                step.Detail,
                step.State == AgentStepState.Running))
            .ToList();

        return new ChatTurnData(
            request ?? string.Empty,
            attachments ?? Array.Empty<ChatAttachment>(),
            steps,
            draftOverride ?? (session.Phase == AgentPhase.Error ? session.Error : session.Draft),
            session.Phase,
            at);
    }
}
