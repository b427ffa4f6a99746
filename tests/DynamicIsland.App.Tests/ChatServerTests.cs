/*
 * Drives the chat provider and the upload client against a LocalServer whose handler each test
 * supplies, so every request goes over real HTTP to the loopback address. The stream tests call
 * ChatProvider.Start with the server's base address and a token, then await a TaskCompletionSource
 * fed by the MessageArrived or ConfigurationError event. Each wait is bounded by Wait, so a silent
 * provider fails the test instead of hanging it. After that, the tests check what the server
 * recorded (path, Authorization header, request count) and what the provider and the RecordingBus
 * hold. The upload tests pass a temp file as a ChatAttachment and check the result, the requested
 * path and the progress reports.
 */
using System.Text;
using DynamicIsland.App.Services;
using DynamicIsland.Core.Chat;
using DynamicIsland.Core.ChatAi;
using DynamicIsland.Core.Events;

namespace DynamicIsland.App.Tests;

public sealed class ChatServerTests
{
    /// <summary>
    /// Upper bound for every awaited event. The first test's handler also holds its stream open
    /// this long, so the connection is still alive when IsConnected is asserted.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Message_from_the_stream_arrives_and_is_published()
    {
        var json = ChatWireFormat.Serialize(new ChatMessage("m1", ChatPlatform.Discord, "Rani", "halo semua", DateTimeOffset.UtcNow));
        using var server = new LocalServer(async context =>
        {
            context.Response.ContentType = "text/event-stream";
            // The body starts with a comment line (leading colon) and a ping event before the
            // message event. The test passes only if the provider skips those two and delivers
            // just the message; a blank line ends each event.
            var bytes = Encoding.UTF8.GetBytes($": hai\nevent: ping\ndata: 1\n\nevent: message\ndata: {json}\n\n");
            await context.Response.OutputStream.WriteAsync(bytes);
            await context.Response.OutputStream.FlushAsync();
            // Keeps the response open until the test has asserted; disposing the server at the end
            // of the test ends the wait.
            await Task.Delay(Wait);
            context.Response.Close();
        });
        var bus = new RecordingBus();
        using var chat = new ChatProvider(bus);
        var arrived = new TaskCompletionSource<ChatMessage>();
        // TrySetResult, not SetResult, so a second delivery cannot throw inside the provider's
        // event handler.
        chat.MessageArrived += (_, message) => arrived.TrySetResult(message);

        Assert.True(chat.Start(server.BaseUri.ToString(), "tok"));
        var message = await arrived.Task.WaitAsync(Wait);

        Assert.Equal("Rani", message.Author);
        Assert.Equal("halo semua", chat.Latest?.Text);
        Assert.Single(chat.Entries);
        Assert.True(chat.IsConnected);
        // Paths records absolute paths, so the stream path is expected with a leading slash in
        // front of the relative StreamPath.
        Assert.Equal("/" + ChatProvider.StreamPath, server.Paths[0]);
        Assert.Equal("Bearer tok", server.Authorizations[0]);
        Assert.Contains(bus.Events, e => e.Kind == IslandEventKind.SocialMessage && e.Detail == "halo semua");
    }

    [Fact]
    public async Task Client_error_stops_the_connection_with_a_configuration_error()
    {
        // 401 is a client error: the test expects one configuration error carrying
        // RetryDecision.Describe(401), and no reconnect.
        using var server = new LocalServer(context => LocalServer.WriteAsync(context, 401, "application/json", "{}"));
        using var chat = new ChatProvider(new RecordingBus());
        var error = new TaskCompletionSource<string>();
        chat.ConfigurationError += (_, text) => error.TrySetResult(text);

        Assert.True(chat.Start(server.BaseUri.ToString(), "salah"));

        Assert.Equal(RetryDecision.Describe(401), await error.Task.WaitAsync(Wait));
        // The pause gives a provider that wrongly retried time to send a second request, so
        // Requests equal to 1 shows that none was made.
        await Task.Delay(1500);
        Assert.Equal(1, server.Requests);
        Assert.False(chat.IsConnected);
    }

    [Fact]
    public async Task Server_error_is_retried_until_the_stream_opens()
    {
        var json = ChatWireFormat.Serialize(new ChatMessage("m2", ChatPlatform.Telegram, "Budi", "tes ulang", DateTimeOffset.UtcNow));
        var calls = 0;
        // Interlocked counts requests across the handler tasks. The first request gets 503 and
        // every later one gets a 200 stream with the message, so the message can only arrive after
        // a retry.
        using var server = new LocalServer(context => Interlocked.Increment(ref calls) == 1
            ? LocalServer.WriteAsync(context, 503, "text/plain", "sibuk")
            : LocalServer.WriteAsync(context, 200, "text/event-stream", $"data: {json}\n\n"));
        using var chat = new ChatProvider(new RecordingBus());
        var arrived = new TaskCompletionSource<ChatMessage>();
        chat.MessageArrived += (_, message) => arrived.TrySetResult(message);
        // A configuration error faults the awaited task, so the test fails at once if the 503 were
        // treated as final.
        chat.ConfigurationError += (_, text) => arrived.TrySetException(new Exception(text));

        Assert.True(chat.Start(server.BaseUri.ToString(), ""));

        Assert.Equal("tes ulang", (await arrived.Task.WaitAsync(Wait)).Text);
        Assert.True(server.Requests >= 2);
    }

    [Fact]
    public void Insecure_address_is_refused()
    {
        using var chat = new ChatProvider(new RecordingBus());

        // The other tests show an http loopback address is accepted. Here a plain http address on
        // a remote host, and an empty address, both make Start return false.
        Assert.False(chat.Start("http://chat.example.com", "tok"));
        Assert.False(chat.Start("", "tok"));
    }

    [Fact]
    public async Task Upload_returns_the_server_id_and_reports_progress()
    {
        using var server = new LocalServer(context =>
            LocalServer.WriteAsync(context, 200, "application/json", "{\"id\":\"srv-1\"}"));
        var file = Path.GetTempFileName();
        await File.WriteAllTextAsync(file, "a,b\n1,2\n");
        using var http = new HttpClient { BaseAddress = server.BaseUri };
        var reports = new List<double>();

        // SyncProgress reports inline, so the list is complete when UploadAsync returns;
        // Progress<T> would post reports to run later.
        var result = await new ChatUploadClient(http).UploadAsync(
            [Attachment(file)], new SyncProgress(reports.Add));

        Assert.True(result.Ok);
        Assert.Equal("srv-1", result.Items.Single().ServerId);
        Assert.Equal("/" + ChatUploadClient.UploadPath, server.Paths.Single());
        // The final report must be exactly 1.0, marking the upload as finished.
        Assert.Equal(1.0, reports[^1]);
    }

    [Fact]
    public async Task Refused_upload_carries_the_server_error()
    {
        // The error text comes from the JSON body of a 413 answer. The test expects it on the
        // overall result, and expects the single item to be marked failed.
        using var server = new LocalServer(context =>
            LocalServer.WriteAsync(context, 413, "application/json", "{\"error\":\"Berkas terlalu besar\"}"));
        var file = Path.GetTempFileName();
        using var http = new HttpClient { BaseAddress = server.BaseUri };

        var result = await new ChatUploadClient(http).UploadAsync([Attachment(file)], null);

        Assert.False(result.Ok);
        Assert.Equal("Berkas terlalu besar", result.Error);
        Assert.False(result.Items.Single().Ok);
    }

    [Fact]
    public async Task Upload_on_a_disposed_client_throws_so_the_page_drops_it()
    {
        var file = Path.GetTempFileName();
        // Disposed before use, so the upload must throw ObjectDisposedException rather than return
        // a failed result.
        var http = new HttpClient { BaseAddress = new Uri("http://localhost/") };
        http.Dispose();

        await Assert.ThrowsAsync<ObjectDisposedException>(() => new ChatUploadClient(http).UploadAsync([Attachment(file)], null));
    }

    private static ChatAttachment Attachment(string path) =>
        new(string.Empty, "data.csv", "text/csv", ChatAttachmentKind.Data, new FileInfo(path).Length, null, null, path);

    /// <summary>
    /// Calls the given action on the reporting thread, with nothing queued.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
