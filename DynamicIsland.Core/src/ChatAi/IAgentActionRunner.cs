/*
 * Contract for running one agent action and returning its outcome directly.
 */
namespace DynamicIsland.Core.ChatAi;

public interface IAgentActionRunner
{
    AgentActionOutcome Run(AgentAction action);
}
