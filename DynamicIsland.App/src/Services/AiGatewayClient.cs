using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DynamicIsland.App;
using DynamicIsland.Core;
using DynamicIsland.Core.Chat;
using DynamicIsland.Core.ChatAi;
using Message = DynamicIsland.Core.ChatAi.GatewayMessages.Message;

namespace DynamicIsland.App.Services;

/// <summary>
/// The tiny client for an OpenAI-compatible gateway: one streaming HTTP call
/// per request, plus a connection check against the model list.
/// </summary>
public sealed class AiGatewayClient : IDisposable
{
    private readonly HttpClient _http;
    private bool _disposed;

    public AiGatewayClient(Uri baseUri, string apiKey, string model)
    {
        BaseUri = baseUri;
        Model = model;
        // The endpoint is built once here, so later changes to a base address need a new client.
        RequestUri = EndpointFor(baseUri, "chat/completions");

        // The overall timeout leaves room for a slow first token.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        _http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey.Trim());
    }

    public Uri BaseUri { get; }

    /// <summary>
    /// The origin and path of <paramref name="baseUri"/> with <paramref name="path"/>
    /// appended after a single slash. Query and fragment are dropped.
    /// </summary>
    public static Uri EndpointFor(Uri baseUri, string path)
    {
        // Trailing slashes are cut from the base path so exactly one slash separates it from the
        // endpoint. For example, base path "/v1/" with "chat/completions" gives
        // "/v1/chat/completions", and base path "/" gives "/chat/completions".
        string relative = baseUri.AbsolutePath.TrimEnd('/');
        // Only scheme, host and port are kept, so any query or fragment on the base address is
        // dropped. UriBuilder omits the port when it is the scheme's default.
        string origin = new UriBuilder(baseUri.Scheme, baseUri.Host, baseUri.Port).Uri.AbsoluteUri.TrimEnd('/');
        return new Uri(origin + relative + "/" + path.TrimStart('/'));
    }

    public Uri RequestUri { get; }

    public string Model { get; }

    /// <summary>
    /// Streams a reply, calling <paramref name="onDelta"/> for each text piece
    /// as it arrives. A 400 answer is retried once after a short pause.
    /// </summary>
    public async Task<ChatAiResult> SendAsync(
        string system,
        IReadOnlyList<Message> history,
        Message user,
        Action<string>? onDelta = null,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        RequestOutcome first = await PostOnceAsync(system, history, user, onDelta, cancellationToken)
            .ConfigureAwait(false);

        // Only a 400 is retried. Transport failures are reported as ServiceUnavailable, so they
        // never reach the retry.
        if (first.Status != HttpStatusCode.BadRequest)
        {
            return first.Result;
        }

        // A cancel during this pause throws out of SendAsync instead of returning a failure
        // result.
        await Task.Delay(400, cancellationToken).ConfigureAwait(false);
        RequestOutcome second = await PostOnceAsync(system, history, user, onDelta, cancellationToken)
            .ConfigureAwait(false);
        // The second outcome is returned whatever its status; there is no third attempt.
        return second.Result;
    }

    private readonly record struct RequestOutcome(ChatAiResult Result, HttpStatusCode Status);

    private async Task<RequestOutcome> PostOnceAsync(
        string system,
        IReadOnlyList<Message> history,
        Message user,
        Action<string>? onDelta,
        CancellationToken cancellationToken)
    {
        // The system prompt always goes first, then the history in order, then the user message.
        // The extra 2 in the capacity covers those two.
        var messages = new List<Message>(history.Count + 2) { new("system", system) };
        messages.AddRange(history);
        messages.Add(user);

        var body = new
        {
            model = Model,
            stream = true,
            max_tokens = AgentPrompt.MaxOutputTokens,
            temperature = AgentPrompt.Temperature,
            messages = messages.Select(message => new { role = message.Role, content = message.Content })
        };

        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var request = new HttpRequestMessage(HttpMethod.Post, RequestUri) { Content = content };

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read
            // piece by piece instead of being buffered whole.
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // The 90-second timeout and a caller's cancel both arrive as TaskCanceledException, so
            // both get the "timed out" text. The ServiceUnavailable status keeps SendAsync from
            // retrying.
            return new RequestOutcome(
                ChatAiResult.Failure(e is TaskCanceledException
                    ? "Gateway tidak menjawab (waktu habis)."
                    : "Tidak bisa menghubungi gateway: " + e.Message),
                HttpStatusCode.ServiceUnavailable);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // The error body is read only to pull out the gateway's own message.
                string errorBody = await SafeReadAsync(response, cancellationToken).ConfigureAwait(false);
                return new RequestOutcome(
                    ChatAiResult.Failure(DescribeHttpError(response.StatusCode, errorBody)),
                    response.StatusCode);
            }

            ChatAiResult result;
            try
            {
                result = await ReadStreamAsync(response, onDelta, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or HttpRequestException)
            {
                // A connection that drops mid-answer fails like one that never connected; a cancel
                // still throws.
                result = ChatAiResult.Failure("Sambungan ke gateway terputus: " + e.Message);
            }
            return new RequestOutcome(result, response.StatusCode);
        }
    }

    /// <summary>
    /// Reads the SSE body incrementally. A close without [DONE] still returns
    /// what arrived.
    /// </summary>
    private static async Task<ChatAiResult> ReadStreamAsync(
        HttpResponseMessage response,
        Action<string>? onDelta,
        CancellationToken cancellationToken)
    {
        Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

        using (stream)
        {
            var parser = new ServerSentEventParser();
            byte[] buffer = new byte[8192];
            var text = new StringBuilder();

            // Cancellation is checked between reads. A cancel during a read surfaces from
            // ReadAsync as an exception.
            while (!cancellationToken.IsCancellationRequested)
            {
                int read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read <= 0)
                {
                    // Complete flushes a last event that was not closed by a blank line before the
                    // connection ended.
                    foreach (ServerSentEvent final in parser.Complete())
                    {
                        HandleEvent(final, ref text, onDelta);
                    }
                    break;
                }

                foreach (ServerSentEvent evt in parser.Feed(buffer.AsSpan(0, read)))
                {
                    HandleEvent(evt, ref text, onDelta);
                }
            }

            return text.Length > 0
                ? ChatAiResult.Success(text.ToString())
                : ChatAiResult.Failure("Gateway tidak mengirim jawaban.");
        }
    }

    private static void HandleEvent(ServerSentEvent evt, ref StringBuilder text, Action<string>? onDelta)
    {
        string data = evt.Data.Trim();
        // "[DONE]" only marks the end and carries no JSON. Reading still continues until the
        // server closes the stream.
        if (data.Length == 0 || data == "[DONE]")
        {
            return;
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(data);
        }
        catch (JsonException)
        {
            // A chunk that is not valid JSON is skipped, and the text gathered so far is kept.
            return;
        }

        using (document)
        {
            JsonElement root = document.RootElement;

            // A root or error that is not an object, or a message that is not a string, carries no
            // text, so such a chunk is skipped like one that is not JSON.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out JsonElement error))
            {
                string message = ErrorMessage(error);

                // An error event becomes the reply text only when nothing has arrived yet. The
                // result then counts as a success carrying that text.
                if (text.Length == 0 && message.Length > 0)
                {
                    text.Append(message);
                }
                return;
            }

            string delta = DeltaContent(root);
            if (delta.Length > 0)
            {
                text.Append(delta);
                // onDelta sees only non-empty pieces, and always after they are appended. The full
                // text and the pieces shown therefore stay the same.
                onDelta?.Invoke(delta);
            }
        }
    }

    /// <summary>
    /// Text of the first choice: the streamed <c>delta.content</c>, or a whole
    /// <c>message.content</c> when the gateway answers without streaming.
    /// </summary>
    internal static string DeltaContent(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("choices", out JsonElement choices)
            || choices.ValueKind != JsonValueKind.Array
            || choices.GetArrayLength() == 0)
        {
            return string.Empty;
        }

        // Only the first choice is read; any other choices are ignored.
        JsonElement choice = choices[0];
        if (choice.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        if (choice.TryGetProperty("delta", out JsonElement delta)
            && delta.ValueKind == JsonValueKind.Object
            && delta.TryGetProperty("content", out JsonElement deltaContent)
            && deltaContent.ValueKind == JsonValueKind.String)
        {
            return deltaContent.GetString() ?? string.Empty;
        }

        if (choice.TryGetProperty("message", out JsonElement message)
            && message.ValueKind == JsonValueKind.Object
            && message.TryGetProperty("content", out JsonElement messageContent)
            && messageContent.ValueKind == JsonValueKind.String)
        {
            return messageContent.GetString() ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// The text of an <c>error</c> value: the string itself, or an object's string <c>message</c>;
    /// anything else is empty.
    /// </summary>
    private static string ErrorMessage(JsonElement error) =>
        error.ValueKind == JsonValueKind.String
            ? error.GetString() ?? string.Empty
            : error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out JsonElement message)
              && message.ValueKind == JsonValueKind.String
                ? message.GetString() ?? string.Empty
                : string.Empty;

    private static string DescribeHttpError(HttpStatusCode status, string body)
    {
        string apiMessage = string.Empty;
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            // A body whose root is not an object carries no gateway message.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out JsonElement error))
            {
                apiMessage = ErrorMessage(error);
            }
            else if (root.ValueKind == JsonValueKind.Object
                     && root.TryGetProperty("message", out JsonElement plain) && plain.ValueKind == JsonValueKind.String)
            {
                apiMessage = plain.GetString() ?? string.Empty;
            }
        }
        catch (JsonException)
        {
            // Not JSON; the raw body stays out of the UI either way.
        }

        // The gateway message is cut to 160 characters so a long body cannot flood the UI.
        apiMessage = apiMessage.Length > 160 ? apiMessage[..160] : apiMessage;

        // 401, 429 and 404 get fixed wording and ignore the gateway's message. Every other status
        // appends that message when there is one.
        return status switch
        {
            // This is an API-key endpoint — 401/429/404 here are wrong-key / quota / wrong-URL, not "sign in again".
            HttpStatusCode.Unauthorized => "API key ditolak gateway (401). Periksa kunci di Pengaturan.",
            HttpStatusCode.TooManyRequests => "Kuota gateway habis atau terlalu sering (429).",
            HttpStatusCode.NotFound => "Alamat atau model tidak ditemukan gateway (404).",
            _ => apiMessage.Length > 0
                ? $"Gateway menolak permintaan ({(int)status}): {apiMessage}"
                : $"Gateway menolak permintaan (HTTP {(int)status})."
        };
    }

    private static async Task<string> SafeReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // A failed read gives an empty body, so an error message is still built from the
            // status alone.
            return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Connection check: reaches the gateway's model list with the key and
    /// looks for <paramref name="model"/> in it.
    /// </summary>
    public static async Task<GatewayProbeResult> ProbeAsync(
        Uri baseUri, string apiKey, string model, CancellationToken cancellationToken = default)
    {
        // Each probe uses its own short-lived client with a 60-second limit, independent of the
        // chat client's settings.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey.Trim());

        Uri listing = EndpointFor(baseUri, "models");

        HttpResponseMessage response;
        try
        {
            response = await http.GetAsync(listing, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new GatewayProbeResult(
                false,
                e is TaskCanceledException
                    ? "Alamat tidak menjawab dalam 60 detik. Periksa Base URL dan koneksi."
                    : "Tidak bisa menghubungi " + baseUri.Host + ": " + e.Message);
        }

        using (response)
        {
            string body = await SafeReadAsync(response, cancellationToken).ConfigureAwait(false);

            // 401 is checked before 404, so a rejected key is reported even on a gateway without
            // /models.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new GatewayProbeResult(false, "API key ditolak gateway (401).");
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // A gateway with no catalogue endpoint is not broken; the key route may
                // still work. Say so instead of blaming the key.
                return new GatewayProbeResult(
                    true,
                    "Alamat terjangkau, tetapi gateway ini tidak menyediakan /models. "
                    + "Model tidak bisa diperiksa dari sini; coba kirim satu pesan ke Mochi.");
            }

            if (!response.IsSuccessStatusCode)
            {
                return new GatewayProbeResult(false, DescribeHttpError(response.StatusCode, body));
            }

            // Null covers a body that is not a JSON object, has no "data" array, or lists no usable ids.
            List<string>? models = ReadModelIds(body);
            if (models is null)
            {
                return new GatewayProbeResult(
                    true,
                    "Kunci diterima. Daftar model tidak bisa dibaca, jadi model \"" + model + "\" tidak diperiksa; coba kirim satu pesan ke Mochi.");
            }

            // Names are compared case-insensitively, so case alone never fails the check.
            if (models.Exists(id => string.Equals(id, model, StringComparison.OrdinalIgnoreCase)))
            {
                return new GatewayProbeResult(true, "Siap. Kunci diterima dan model \"" + model + "\" tersedia.");
            }

            string suggestions = ClosestModels(models, model);
            return new GatewayProbeResult(
                false,
                "Kunci diterima, tetapi model \"" + model + "\" tidak ada di katalog gateway."
                + (suggestions.Length > 0 ? " Yang mirip: " + suggestions + "." : " Periksa nama model."));
        }
    }

    private static List<string>? ReadModelIds(string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var ids = new List<string>(data.GetArrayLength());
            foreach (JsonElement entry in data.EnumerateArray())
            {
                if (entry.ValueKind == JsonValueKind.Object
                    && entry.TryGetProperty("id", out JsonElement id) && id.ValueKind == JsonValueKind.String)
                {
                    string? value = id.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        ids.Add(value!);
                    }
                }
            }

            return ids.Count > 0 ? ids : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string ClosestModels(List<string> catalog, string model)
    {
        // Match on the first dash-separated part of the name after the last '/',
        // and only when that part has at least three characters; at most three hits.
        string core = model;
        // Any provider prefix up to the last slash is skipped. A name ending in '/' keeps its full
        // text as the core.
        int slash = model.LastIndexOf('/');
        if (slash >= 0 && slash + 1 < model.Length)
        {
            core = model[(slash + 1)..];
        }

        // For example, "vendor/gpt-4o-mini" gives core "gpt-4o-mini" and stem "gpt". A stem
        // shorter than three characters matches nothing, so no suggestions are offered.
        string stem = core.Split('-')[0];
        var matches = new List<string>();
        foreach (string id in catalog)
        {
            if (stem.Length >= 3 && id.Contains(stem, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(id);
            }

            if (matches.Count == 3)
            {
                break;
            }
        }

        return string.Join(", ", matches);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Dispose is idempotent; calling SendAsync after it throws ObjectDisposedException.
        _disposed = true;
        _http.Dispose();
    }
}

/// <summary>Result of a connection check: whether it passed, and a message for the user.</summary>
public readonly record struct GatewayProbeResult(bool Ok, string Message);
