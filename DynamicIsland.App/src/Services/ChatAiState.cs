using System.Net.Http;
using System.Text.Json;

namespace DynamicIsland.App.Services;

/// <summary>
/// Tracks one chat reply, from ready through waiting and streaming back to ready, or to error.
/// </summary>
public enum ChatAiState
{
    Ready,
    Waiting,
    Streaming,
    Error,
}
