using System.Net.Http;
using System.Text.Json;

namespace DynamicIsland.App.Services;

/// <summary>
/// Tracks one chat reply, from idle through waiting and streaming to done or failed.
/// </summary>
public enum ChatAiState
{
    Ready,
    Waiting,
    Streaming,
    Error,
}
