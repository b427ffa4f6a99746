namespace DynamicIsland.Core.ChatAi;

/// <summary>
/// Keadaan satu langkah agen yang tampil di UI.
/// </summary>
public sealed record AgentStep(string Text, AgentStepState State, string Detail = "", string Data = "");
