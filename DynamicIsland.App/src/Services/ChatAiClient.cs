/*
 * Sends one chat turn to the server's AI proxy and turns the reply into a ChatAiResult. SendAsync
 * serializes the message, history, mode and attachment ids, posts them and records the quota
 * header. It then branches: an HTTP error status or a non-stream body becomes a failure or a
 * rejection, while an event-stream body goes to ReadStreamAsync. ReadStreamAsync feeds raw bytes
 * to a ServerSentEventParser and hands each event to Consume, which appends delta text, forwards
 * it to onDelta, and sets the done flag and error text that decide how reading ends. Every call
 * shares one HttpClient, with its auth and install-id headers, until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DynamicIsland.Core.Chat;
using DynamicIsland.Core.ChatAi;

namespace DynamicIsland.App.Services;

/// <summary>
/// Hasil percobaan satu kirim pesan chat AI.
/// </summary>
public readonly record struct ChatAiResult(
    bool Ok,
    string Text,
    string Error,
    bool WasRejected,
    bool WasCancelled = false)
{
    /// <summary>
    /// Success carries the text; Error is empty and neither flag is set.
    /// </summary>
    public static ChatAiResult Success(string text) => new(true, text, string.Empty, false);

    public static ChatAiResult Failure(string error) => new(false, string.Empty, error, false);

    /// <summary>
    /// The reply is stored in Error with WasRejected set; reason does not appear in the result.
    /// </summary>
    public static ChatAiResult Rejected(string reason, string reply) => new(false, string.Empty, reply, true);

    /// <summary>
    /// This is the only factory that sets WasCancelled; Text and Error are both empty.
    /// </summary>
    public static ChatAiResult Cancelled() => new(false, string.Empty, string.Empty, false, true);
}

/// <summary>
/// Klien tipis untuk proxy chat AI di server (<c>POST /api/ai/chat</c>): mengirim
/// <see cref="ChatAiMessage"/> percakapan beserta id lampiran yang opsional, lalu membaca balasan SSE
/// (plain <c>text/event-stream</c>) sambil meneruskan tiap potongan teks ke callback <c>onDelta</c>
/// untuk efek "streaming" di UI.
/// </summary>
public sealed class ChatAiClient : IDisposable
{
    /// <summary>
    /// Owned by this instance; its default headers go with every request, including those sent
    /// through HttpClientForAttachments.
    /// </summary>
    private readonly HttpClient _http;
    private bool _disposed;

    /// <summary>
    /// Jatah percakapan AI yang tersisa, dibaca dari header <c>X-Quota-Remaining</c> balasan
    /// terakhir (<c>null</c> = belum ada balasan / balasan tanpa header ini).
    /// </summary>
    public int? RemainingQuota { get; private set; }

    public ChatAiClient(Uri baseUri, string token, string? installId = null)
    {
        BaseUri = baseUri;
        _http = new HttpClient
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(90)
        };

        // A blank or whitespace token sends no Authorization header; otherwise the trimmed token
        // is sent as a Bearer credential.
        if (!string.IsNullOrWhiteSpace(token))
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());

        // TryAddWithoutValidation skips format checks on the trimmed id; a blank id adds nothing.
        if (!string.IsNullOrWhiteSpace(installId))
            _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Install-Id", installId.Trim());
    }

    public Uri BaseUri { get; }

    /// <summary>
    /// Returns the shared client itself, so disposing this instance also disposes the client handed
    /// out here.
    /// </summary>
    public HttpClient HttpClientForAttachments() => _http;

    public async Task<ChatAiResult> SendAsync(
        string message,
        IReadOnlyList<ChatAiMessage> history,
        Action<string> onDelta,
        Action<string> onRejected,
        CancellationToken cancellationToken = default,
        string? mode = null,
        IReadOnlyList<string>? attachmentIds = null)
    {
        // Calls after Dispose throw instead of using the disposed HttpClient.
        ObjectDisposedException.ThrowIf(_disposed, this);

        using var content = new StringContent(
            ChatAiWire.SerializeRequest(message, history, mode, attachmentIds),
            Encoding.UTF8,
            "application/json");
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/ai/chat") { Content = content };

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body can be read as a stream
            // while the server is still writing it.
            response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // HttpClient reports its own Timeout as a TaskCanceledException wrapping a
            // TimeoutException; that stays a failure, while any other exception seen with the
            // caller's token set counts as the caller's cancel.
            var timedOut = exception is TaskCanceledException && exception.InnerException is TimeoutException;
            if (!timedOut && cancellationToken.IsCancellationRequested)
                return ChatAiResult.Cancelled();

            return ChatAiResult.Failure(timedOut
                ? "Server tidak menjawab (waktu habis)."
                : "Tidak bisa menghubungi server: " + exception.Message);
        }

        using (response)
        {
            // Quota is updated from every response, success or not; a response without a valid
            // header resets it to null.
            RemainingQuota = ReadQuotaHeader(response);

            if (!response.IsSuccessStatusCode)
            {
                // SafeReadAsync yields empty text when reading fails, so the message then falls
                // back to the status code, e.g. HTTP 503.
                var errorText = ChatAiWire.ReadError(await SafeReadAsync(response, cancellationToken).ConfigureAwait(false));
                return ChatAiResult.Failure(errorText.Length > 0
                    ? errorText
                    : $"Server menolak permintaan (HTTP {(int)response.StatusCode}).");
            }

            var mediaType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
            // The substring test accepts text/event-stream in any case and with parameters;
            // anything else, including a missing Content-Type, is read whole.
            if (!mediaType.Contains("event-stream", StringComparison.OrdinalIgnoreCase))
            {
                var body = await SafeReadAsync(response, cancellationToken).ConfigureAwait(false);
                // A rejection in a plain body is the only path that invokes onRejected, and it
                // runs before the result is returned.
                if (ChatAiWire.TryReadRejection(body, out var reply, out var reason))
                {
                    onRejected?.Invoke(reply);
                    return ChatAiResult.Rejected(reason, reply);
                }

                var errorText = ChatAiWire.ReadError(body);
                return ChatAiResult.Failure(errorText.Length > 0 ? errorText : "Balasan server tidak dikenali.");
            }

            try
            {
                return await ReadStreamAsync(response, onDelta, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or HttpRequestException or OperationCanceledException)
            {
                // A cancel during a read, or a connection that drops mid-answer, ends like a
                // failed send: cancelled when the caller asked for it, otherwise a failure.
                if (cancellationToken.IsCancellationRequested)
                    return ChatAiResult.Cancelled();

                return ChatAiResult.Failure("Sambungan ke server terputus: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Reading ends at end of stream, on a done, error or rejected event, or on cancellation; read
    /// exceptions propagate to SendAsync, which maps them to a result.
    /// </summary>
    private static async Task<ChatAiResult> ReadStreamAsync(
        HttpResponseMessage response,
        Action<string> onDelta,
        CancellationToken cancellationToken)
    {
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

        var parser = new ServerSentEventParser();
        var buffer = new byte[8192];
        var text = new StringBuilder();
        var done = false;
        var streamError = string.Empty;

        while (!cancellationToken.IsCancellationRequested)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);

            // At end of stream, Complete flushes any event the parser still holds unfinished, so a
            // final event is not lost.
            if (read <= 0)
            {
                foreach (var pending in parser.Complete())
                    Consume(in pending, ref text, onDelta, ref done, ref streamError);
                break;
            }

            // A read can split an event across chunks, so the parser keeps partial data and yields
            // whole events; all events from one chunk are consumed before done is checked.
            foreach (var frame in parser.Feed(buffer.AsSpan(0, read)))
                Consume(in frame, ref text, onDelta, ref done, ref streamError);

            if (done)
                break;
        }

        // A cancel between reads ends the loop early, so the text so far is not a whole answer.
        if (cancellationToken.IsCancellationRequested)
            return ChatAiResult.Cancelled();

        // The stream error counts only when no text arrived: if three deltas came before an error
        // event, their text is returned as a success.
        if (streamError.Length > 0 && text.Length == 0)
            return ChatAiResult.Failure(streamError);

        return ChatAiResult.Success(text.ToString());
    }

    private static void Consume(
        in ServerSentEvent evt,
        ref StringBuilder text,
        Action<string> onDelta,
        ref bool done,
        ref string streamError)
    {
        switch (evt.Event)
        {
            case "delta":
                // Deltas that fail to parse or carry empty text are dropped without calling
                // onDelta.
                if (ChatAiWire.TryReadDelta(evt.Data, out var delta) && delta.Text.Length > 0)
                {
                    text.Append(delta.Text);
                    onDelta(delta.Text);
                }
                break;
            case "done":
                done = true;
                break;
            case "error":
                streamError = ChatAiWire.ReadError(evt.Data);
                done = true;
                break;
            // A rejection that arrives mid-stream ends the stream with its reply as the error.
            // onRejected is only invoked for rejections that come in a non-streaming body.
            case "rejected":
                // If the rejection payload does not parse, streamError keeps its previous value,
                // yet the stream still ends.
                if (ChatAiWire.TryReadRejection(evt.Data, out var reply, out _))
                    streamError = reply;
                done = true;
                break;
            // ping and any unknown event change nothing.
            case "ping":
            default:
                break;
        }
    }

    // Gagal baca header bukan penyebab kirim gagal — jatah cuma hint UI, biarkan null (= sembunyikan).
    private static int? ReadQuotaHeader(HttpResponseMessage response)
    {
        // The first non-negative integer among the values wins: values abc and 5 give 5, while -1
        // alone gives null.
        if (response.Headers.TryGetValues("X-Quota-Remaining", out var values))
        {
            foreach (var value in values)
            {
                if (int.TryParse(value, out var remaining) && remaining >= 0)
                    return remaining;
            }
        }

        return null;
    }

    /// <summary>
    /// Only transport and cancellation errors are swallowed, returning empty text so callers fall
    /// back to their default messages.
    /// </summary>
    private static async Task<string> SafeReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Repeat calls do nothing; after the first, SendAsync throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _http.Dispose();
    }
}
