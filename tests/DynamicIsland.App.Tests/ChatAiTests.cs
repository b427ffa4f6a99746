/*
 * Tests the chat provider and its two clients against a local HTTP listener that answers each
 * request with a canned body, mostly server-sent events. Each test builds its own listener and
 * client or provider, sends one request and then checks the returned result, the provider's state
 * and last message, the recorded request path and headers, or the events put on the bus. Nothing
 * is shared between tests, so they can run in any order.
 */
using DynamicIsland.App.Services;
using DynamicIsland.Core.ChatAi;
using DynamicIsland.Core.Events;

namespace DynamicIsland.App.Tests;

public sealed class ChatAiTests
{
    [Fact]
    public async Task Answer_is_streamed_from_the_server_into_the_conversation()
    {
        // The ping and done events carry no text, so the answer is expected to be only the two
        // deltas joined: "Halo " + "juga" = "Halo juga".
        using var server = new LocalServer(context => LocalServer.WriteAsync(context, 200, "text/event-stream",
            "event: delta\ndata: {\"text\":\"Halo \"}\n\n" +
            "event: ping\ndata: {}\n\n" +
            "event: delta\ndata: {\"text\":\"juga\"}\n\n" +
            "event: done\ndata: {}\n\n"));
        var bus = new RecordingBus();
        using var provider = new ChatAiProvider(bus);
        // The key set here is expected back as a "Bearer" Authorization header on the one request,
        // which must go to /api/ai/chat.
        provider.Configure(server.BaseUri, "rahasia");

        var sent = await provider.SendAsync("halo mochi");

        Assert.True(sent);
        Assert.Equal(ChatAiState.Ready, provider.State);
        Assert.Equal("Halo juga", provider.Messages[^1].Text);
        Assert.Equal("/api/ai/chat", server.Paths.Single());
        Assert.Equal("Bearer rahasia", server.Authorizations.Single());
        Assert.Contains(bus.Events, e => e.Kind == IslandEventKind.AssistantReply);
    }

    [Fact]
    public async Task Server_error_status_or_error_event_ends_in_error_state_with_its_message()
    {
        // Two ways of failing: an HTTP 503 with a JSON error body, and a 200 stream that carries
        // an error event. Both are expected to make SendAsync return false, leave the provider in
        // Error and put the server's own message as the last message.
        using var refusing = new LocalServer(context =>
            LocalServer.WriteAsync(context, 503, "application/json", "{\"error\":\"Server sibuk\"}"));
        using var failing = new LocalServer(context => LocalServer.WriteAsync(context, 200, "text/event-stream",
            "event: error\ndata: {\"error\":\"Model tidak tersedia\"}\n\n"));
        using var first = new ChatAiProvider(new RecordingBus());
        using var second = new ChatAiProvider(new RecordingBus());
        first.Configure(refusing.BaseUri, "");
        second.Configure(failing.BaseUri, "");

        Assert.False(await first.SendAsync("halo"));
        Assert.False(await second.SendAsync("halo"));

        Assert.Equal(ChatAiState.Error, first.State);
        Assert.Equal("Server sibuk", first.Messages[^1].Text);
        Assert.Equal(ChatAiState.Error, second.State);
        Assert.Equal("Model tidak tersedia", second.Messages[^1].Text);
    }

    [Fact]
    public async Task Answer_cut_off_while_streaming_ends_cancelled_or_failed()
    {
        // The first delta arrives, then the server either stays silent or closes the connection
        // short of the length it announced.
        using var silent = new LocalServer(context => StreamThenAsync(context, () => Task.Delay(3000)));
        using var dropping = new LocalServer(context => StreamThenAsync(context, () =>
        {
            context.Response.Abort();
            return Task.CompletedTask;
        }));
        using var client = new ChatAiClient(silent.BaseUri, "");
        using var droppingClient = new ChatAiClient(dropping.BaseUri, "");

        // Cancelling from inside the delta callback makes the cancel land between two reads of the
        // stream.
        using var cancelOnDelta = new CancellationTokenSource();
        var cancelledBetweenReads = await client.SendAsync("halo", [], _ => cancelOnDelta.Cancel(), _ => { }, cancelOnDelta.Token);
        using var cancelDuringRead = new CancellationTokenSource();
        // The silent server waits 3000 ms after the first delta, so a cancel armed for 100 ms
        // fires while a read is still pending; this case must also end as cancelled, not as an
        // error.
        var cancelledInRead = await client.SendAsync("halo", [], _ => cancelDuringRead.CancelAfter(100), _ => { }, cancelDuringRead.Token);
        // No token is passed here, so the aborted connection has to come back as a failed result
        // with an error text rather than as a cancel.
        var dropped = await droppingClient.SendAsync("halo", [], _ => { }, _ => { });
        using var droppingGateway = new AiGatewayClient(dropping.BaseUri, "kunci", "model-x");
        var gatewayDropped = await droppingGateway.SendAsync("sistem", [], new GatewayMessages.Message("user", "halo"));

        Assert.True(cancelledBetweenReads.WasCancelled);
        Assert.True(cancelledInRead.WasCancelled);
        Assert.False(dropped.Ok);
        Assert.NotEmpty(dropped.Error);
        Assert.False(gatewayDropped.Ok);
        Assert.NotEmpty(gatewayDropped.Error);
    }

    private static async Task StreamThenAsync(System.Net.HttpListenerContext context, Func<Task> then)
    {
        context.Response.ContentType = "text/event-stream";
        // Announcing 1000 bytes but writing far fewer keeps the silent connection waiting for more
        // data and turns the Abort into a response cut short of its length.
        context.Response.ContentLength64 = 1000;
        var bytes = System.Text.Encoding.UTF8.GetBytes("event: delta\ndata: {\"text\":\"Halo\"}\n\n");
        await context.Response.OutputStream.WriteAsync(bytes);
        await context.Response.OutputStream.FlushAsync();
        await then();
    }

    [Fact]
    public async Task Gateway_json_that_is_not_an_object_reads_as_no_text()
    {
        // The first three chunks are a JSON array, an error set to null and an error whose message
        // is a number; none is expected to fail the request or add text, so Text ends up as only
        // "siap".
        using var streaming = new LocalServer(context => LocalServer.WriteAsync(context, 200, "text/event-stream",
            "data: [1]\n\n" +
            "data: {\"error\":null}\n\n" +
            "data: {\"error\":{\"message\":5}}\n\n" +
            "data: {\"choices\":[{\"delta\":{\"content\":\"siap\"}}]}\n\n"));
        using var refusing = new LocalServer(context => LocalServer.WriteAsync(context, 500, "application/json", "\"rusak\""));
        // Requests under "/bare/" get a top-level array, and the rest get a data list of plain
        // strings instead of objects; the test expects both probes to call the list unreadable.
        using var listing = new LocalServer(context => LocalServer.WriteAsync(context, 200, "application/json",
            context.Request.Url!.AbsolutePath.StartsWith("/bare/") ? "[{\"id\":\"model-x\"}]" : "{\"data\":[\"model-x\"]}"));
        using var gateway = new AiGatewayClient(streaming.BaseUri, "kunci", "model-x");
        using var refused = new AiGatewayClient(refusing.BaseUri, "kunci", "model-x");
        var user = new GatewayMessages.Message("user", "halo");

        var streamed = await gateway.SendAsync("sistem", [], user);
        var failed = await refused.SendAsync("sistem", [], user);
        var bare = await AiGatewayClient.ProbeAsync(new Uri(listing.BaseUri, "bare/"), "kunci", "model-x");
        var strings = await AiGatewayClient.ProbeAsync(listing.BaseUri, "kunci", "model-x");

        Assert.True(streamed.Ok, streamed.Error);
        Assert.Equal("siap", streamed.Text);
        // The body is a bare JSON string with no error object, so only the status code can appear
        // in the message.
        Assert.Equal("Gateway menolak permintaan (HTTP 500).", failed.Error);
        Assert.Contains("tidak bisa dibaca", bare.Message);
        Assert.Contains("tidak bisa dibaca", strings.Message);
    }

    [Fact]
    public async Task Agent_request_goes_through_the_gateway_when_it_is_configured()
    {
        // The delta content is itself JSON, escaped twice, and the "[DONE]" line ends the stream.
        using var server = new LocalServer(context => LocalServer.WriteAsync(context, 200, "text/event-stream",
            "data: {\"choices\":[{\"delta\":{\"content\":\"{\\\"say\\\":\\\"siap\\\"}\"}}]}\n\n" +
            "data: [DONE]\n\n"));
        using var provider = new ChatAiProvider(new RecordingBus());
        provider.ConfigureGateway(server.BaseUri, "kunci", "model-x");

        var result = await provider.AskAgentAsync("halo");

        Assert.True(result.Ok, result.Error);
        Assert.Equal("{\"say\":\"siap\"}", result.Text);
        Assert.EndsWith("/chat/completions", server.Paths.Single());
    }

    [Fact]
    public async Task Agent_request_without_any_server_fails_with_a_hint()
    {
        // Neither Configure nor ConfigureGateway is called, so the agent has no server to use.
        using var provider = new ChatAiProvider(new RecordingBus());

        var result = await provider.AskAgentAsync("halo");

        Assert.False(result.Ok);
        Assert.Contains("Pengaturan", result.Error);
    }
}
