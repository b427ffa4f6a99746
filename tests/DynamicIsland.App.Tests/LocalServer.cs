/*
 * Provides the test HTTP server, a bus that records what it is given, and a helper that redirects
 * the per-user data folder. LocalServer takes a free loopback port and starts an HttpListener on
 * it. An accept loop logs each request's path, Authorization header and query under a lock on
 * Paths, then hands the context to the test's handler on its own task. Dispose stops the listener,
 * which ends the loop. Tests in this assembly run one at a time, which matters because TempAppData
 * sets process-wide environment variables.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DynamicIsland.Core.Events;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DynamicIsland.App.Tests;

/// <summary>
/// A small HTTP server on 127.0.0.1 that the tests start, so the clients run their real network
/// path against answers the test controls.
/// </summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerContext, Task> _handler;

    public LocalServer(Func<HttpListenerContext, Task> handler)
    {
        _handler = handler;
        // Binding a TcpListener to port 0 lets the OS choose a free port. The port is read and
        // released, then its prefix is given to HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public Uri BaseUri { get; }

    /// <summary>
    /// Reads under the same lock the accept loop writes under, since requests are logged on another
    /// thread while tests read.
    /// </summary>
    public int Requests
    {
        get
        {
            lock (Paths)
            {
                return Paths.Count;
            }
        }
    }

    public List<string> Paths { get; } = new();

    /// <summary>
    /// Holds null for a request that sent no Authorization header.
    /// </summary>
    public List<string?> Authorizations { get; } = new();

    /// <summary>
    /// Query strings without the leading '?', still percent-encoded as Uri.Query returns them.
    /// </summary>
    public List<string> Queries { get; } = new();

    /// <summary>
    /// Status, content type and length are set before writing, because HttpListener sends the
    /// headers with the first body bytes. Close completes the request.
    /// </summary>
    public static async Task WriteAsync(HttpListenerContext context, int status, string contentType, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // Stop or Close during this wait makes it throw one of the caught types, and the
                // loop then returns.
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            // All three lists grow under one lock, so the same index refers to the same request in
            // each.
            lock (Paths)
            {
                Paths.Add(context.Request.Url!.AbsolutePath);
                Authorizations.Add(context.Request.Headers["Authorization"]);
                Queries.Add(context.Request.Url.Query.TrimStart('?'));
            }
            // Each handler runs on its own task, so a handler that holds a stream open does not
            // block later requests. Errors from a client that has hung up are ignored.
            _ = Task.Run(async () =>
            {
                try { await _handler(context); }
                catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException) { }
            });
        }
    }

    public void Dispose()
    {
        // Stop can throw once the listener is already disposed; Close releases it in either case.
        try { _listener.Stop(); } catch (ObjectDisposedException) { }
        _listener.Close();
    }
}

/// <summary>Records what the services publish.</summary>
internal sealed class RecordingBus : IEventBus
{
    public List<IslandEvent> Events { get; } = new();

    public void Publish(IslandEvent evt)
    {
        // The lock guards against publishers on other threads; the tests read the list after the
        // awaited event.
        lock (Events) Events.Add(evt);
    }

    /// <summary>
    /// The tests only inspect published events, so subscribing is refused.
    /// </summary>
    public IDisposable Subscribe(Action<IslandEvent> handler) => throw new NotSupportedException();
}

/// <summary>Points LocalApplicationData (and so every store) at a temp folder for the test run.</summary>
internal static class TempAppData
{
    /// <summary>
    /// The process id in the name keeps separate test runs from sharing a folder.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "di-app-tests-" + Environment.ProcessId);

    /// <summary>Redirects the folder and checks the stores really write there.</summary>
    public static void Use()
    {
        // GetFolderPath returns "" for a folder that does not exist yet.
        Directory.CreateDirectory(Root);
        // On Linux, .NET resolves LocalApplicationData from XDG_DATA_HOME. The assert below
        // confirms that the redirect took effect on the platform that is running.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Root);
        Assert.StartsWith(Root, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }
}
