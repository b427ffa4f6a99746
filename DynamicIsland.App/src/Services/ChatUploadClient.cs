using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using DynamicIsland.Core.ChatAi;

namespace DynamicIsland.App.Services;

/// <summary>Server answer for one uploaded attachment: its server id, or why it failed.</summary>
public sealed record ChatUploadItem(bool Ok, string ServerId, string Error);

/// <summary>
/// Outcome of uploading a message's attachments. Items follow the order of the attachments, so
/// the chat page can match them by position and send the ones that got a server id.
/// </summary>
public sealed record ChatUploadResult(bool Ok, string Error, IReadOnlyList<ChatUploadItem> Items)
{
    public static ChatUploadResult Failure(string error) => new(false, error, Array.Empty<ChatUploadItem>());
}

/// <summary>
/// Uploads chat attachments to the chat AI server before a message is sent, because requests
/// carry attachments by server id only. It uses the chat AI client's HttpClient, which already
/// holds the base address and auth headers.
/// </summary>
public sealed class ChatUploadClient
{
    /// <summary>Upload path on the server, beside <c>api/ai/chat</c>.</summary>
    public const string UploadPath = "api/ai/attachments";

    private readonly HttpClient _http;

    public ChatUploadClient(HttpClient http) => _http = http;

    /// <summary>
    /// Uploads each file in turn and reports progress from 0 to 1 by bytes sent. The result is Ok
    /// when at least one file was accepted. Throws ObjectDisposedException when the HttpClient was
    /// disposed by a configuration change.
    /// </summary>
    public async Task<ChatUploadResult> UploadAsync(
        IReadOnlyList<ChatAttachment> attachments,
        IProgress<double>? progress = null)
    {
        var items = new List<ChatUploadItem>(attachments.Count);
        var total = Math.Max(1, attachments.Sum(item => Math.Max(0, item.Bytes)));
        long sent = 0;
        progress?.Report(0);
        foreach (var attachment in attachments)
        {
            items.Add(await UploadOneAsync(attachment).ConfigureAwait(false));
            sent += Math.Max(0, attachment.Bytes);
            progress?.Report(Math.Min(1.0, (double)sent / total));
        }

        if (items.Count == 0 || items.Any(item => item.Ok))
        {
            return new ChatUploadResult(true, string.Empty, items);
        }
        return new ChatUploadResult(false, items[0].Error, items);
    }

    private async Task<ChatUploadItem> UploadOneAsync(ChatAttachment attachment)
    {
        try
        {
            using var content = new MultipartFormDataContent();
            var file = new ByteArrayContent(await File.ReadAllBytesAsync(attachment.LocalPath).ConfigureAwait(false));
            file.Headers.ContentType = MediaTypeHeaderValue.Parse(attachment.MediaType);
            content.Add(file, "file", attachment.FileName);

            using var response = await _http.PostAsync(UploadPath, content).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var error = ChatAiWire.ReadError(body);
                return new ChatUploadItem(false, string.Empty,
                    error.Length > 0 ? error : $"{attachment.FileName}: server menolak (HTTP {(int)response.StatusCode}).");
            }

            using var json = JsonDocument.Parse(body);
            return json.RootElement.ValueKind == JsonValueKind.Object
                   && json.RootElement.TryGetProperty("id", out var id)
                   && id.ValueKind == JsonValueKind.String
                   && !string.IsNullOrWhiteSpace(id.GetString())
                ? new ChatUploadItem(true, id.GetString()!, string.Empty)
                : new ChatUploadItem(false, string.Empty, $"{attachment.FileName}: balasan server tanpa id.");
        }
        // ObjectDisposedException (an InvalidOperationException) is left to the caller, which
        // drops the stale client after a configuration change.
        catch (Exception ex) when (ex is not ObjectDisposedException
                                   && ex is HttpRequestException or IOException or UnauthorizedAccessException
                                       or JsonException or FormatException or InvalidOperationException
                                       or TaskCanceledException)
        {
            return new ChatUploadItem(false, string.Empty, $"{attachment.FileName}: {ex.Message}");
        }
    }
}
