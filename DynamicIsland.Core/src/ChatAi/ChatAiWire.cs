/*
 * Builds the JSON request body for a chat call and reads the small JSON payloads that come with
 * named stream events ("delta", "done", "error", "rejected"). SerializeRequest turns the message
 * history into role and content entries and writes them with the shared Options, which use
 * camelCase names and leave out null values. Each reader parses a single payload and gives back
 * false or an empty string when the input is blank, is not JSON, or is not a JSON object. The
 * readers all share ReadString, which turns a missing or non-string property into an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DynamicIsland.Core.ChatAi;

public static class ChatAiWire
{
    public const string DeltaEvent = "delta";
    public const string DoneEvent = "done";
    public const string ErrorEvent = "error";
    public const string RejectedEvent = "rejected";

    public const string AgentMode = "agent";

    public static string SerializeRequest(
        string message,
        IReadOnlyList<ChatAiMessage> history,
        string? mode = null,
        IReadOnlyList<string>? attachmentIds = null)
    {
        List<HistoryEntry> entries = new(history.Count);
        foreach (ChatAiMessage historyMessage in history)
        {
            // System messages and messages without content are left out, and any role other than
            // Assistant is sent as "user".
            if (historyMessage.Role != ChatAiRole.System && historyMessage.HasContent)
            {
                string role = historyMessage.Role == ChatAiRole.Assistant ? "assistant" : "user";
                entries.Add(new HistoryEntry(role, historyMessage.Text));
            }
        }

        // A null or empty list becomes null, so the attachmentIds property is left out. A list
        // that holds only blank ids becomes an empty list, which is still written as [].
        IReadOnlyList<string>? resolvedAttachments = attachmentIds is { Count: > 0 }
            ? attachmentIds.Where(static id => !string.IsNullOrWhiteSpace(id)).ToList()
            : null;

        return JsonSerializer.Serialize(new Request(message, entries, mode, resolvedAttachments), Options);
    }

    /// <summary>
    /// With camelCase, AttachmentIds is written as "attachmentIds", and WhenWritingNull drops a
    /// null Mode or null attachments.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public static bool TryReadDelta(string json, out Delta delta)
    {
        // The out value is set first, so every false return leaves an empty, non-final delta.
        delta = new Delta(string.Empty, false);
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // The "text" property comes first, and "delta" is read only when "text" is missing,
            // not a string, or empty. For example, {"delta":"Hi"} gives Text "Hi".
            string text = ReadString(root, "text");
            if (text.Length == 0)
            {
                text = ReadString(root, "delta");
            }

            // Only a literal JSON true marks the delta as final. The string "true" or the number 1
            // does not.
            bool isFinal = root.TryGetProperty("final", out JsonElement final) && final.ValueKind == JsonValueKind.True;
            delta = new Delta(text, isFinal);
            // This still succeeds when neither text field is present, so {"final":true} gives an
            // empty final delta.
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static bool TryReadRejection(string json, out string reply, out string reason)
    {
        reply = string.Empty;
        reason = string.Empty;
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // The reason is read on its own. Success depends only on the reply, which falls back
            // to "error".
            reply = ReadString(root, "reply");
            reason = ReadString(root, "reason");
            if (reply.Length == 0)
            {
                reply = ReadString(root, "error");
            }

            // For example, {"reason":"x"} returns false while reason is still "x".
            return reply.Length > 0;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static string ReadError(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return string.Empty;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return string.Empty;
            }

            string message = ReadString(root, "error");
            // "error" wins, and "detail" is used only when "error" is missing or empty.
            return message.Length > 0 ? message : ReadString(root, "detail");
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    private static string ReadString(JsonElement root, string name)
    {
        // A missing property, or a value that is a number, a bool or null, becomes an empty
        // string, so callers only need to check Length.
        return !root.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String
            ? string.Empty
            : value.GetString() ?? string.Empty;
    }

    public sealed record HistoryEntry(string Role, string Content);

    public sealed record Request(
        string Message,
        IReadOnlyList<HistoryEntry> History,
        string? Mode = null,
        IReadOnlyList<string>? AttachmentIds = null);

    public readonly record struct Delta(string Text, bool IsFinal);
}
