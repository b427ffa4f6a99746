using System.Windows.Threading;
using DynamicIsland.Core.ChatAi;

namespace DynamicIsland.App.Services;

/// <summary>
/// Joins Core's agent loop to the app: the chat AI provider answers as the brain, and the
/// executor carries out each action on the UI thread, because its consent dialog, message box
/// and clipboard need it. One run at a time; the session holds what the chat page shows.
/// </summary>
public sealed class AgentRunner
{
    private readonly ChatAiProvider _chatAi;
    private readonly AgentExecutor _executor;
    private readonly Dispatcher _dispatcher;
    private volatile CancellationTokenSource? _run;
    private Task _current = Task.CompletedTask;

    /// <summary>Create on the UI thread; its dispatcher runs the actions.</summary>
    public AgentRunner(ChatAiProvider chatAi, AgentExecutor executor)
    {
        _chatAi = chatAi;
        _executor = executor;
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    public AgentSession Session { get; } = new();

    public bool IsRunning => _run is not null;

    /// <summary>Runs one request until the agent answers, fails or is cancelled; the result is in <see cref="Session"/>.</summary>
    public async Task RunAsync(
        string request,
        IReadOnlyList<ChatAttachment>? attachments = null,
        IReadOnlyList<AgentHistoryItem>? history = null)
    {
        // A run still going is cancelled and awaited first: until it unwinds it holds the
        // provider's single request slot and can still write its end into the shared session.
        Cancel();
        var run = new CancellationTokenSource();
        _run = run;
        var current = RunAfterAsync(_current, request, attachments, history, run.Token);
        _current = current;
        try
        {
            await current.ConfigureAwait(true);
        }
        finally
        {
            if (ReferenceEquals(_run, run))
            {
                _run = null;
            }
            run.Dispose();
        }
    }

    private async Task RunAfterAsync(
        Task previous,
        string request,
        IReadOnlyList<ChatAttachment>? attachments,
        IReadOnlyList<AgentHistoryItem>? history,
        CancellationToken cancellationToken)
    {
        await previous.ConfigureAwait(false);
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        var loop = new AgentLoop(new Brain(_chatAi), new Actions(_executor, _dispatcher), Session);
        await loop.RunAsync(request, attachments, history, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Stops the running request; the loop ends the session as cancelled.</summary>
    public void Cancel()
    {
        try
        {
            _run?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private sealed class Brain(ChatAiProvider chatAi) : IAgentBrain
    {
        // Later rounds carry the follow-up the loop builds from step results, not the user's text.
        public Task<AgentAskResult> AskAsync(string prompt, CancellationToken cancellationToken) =>
            AskAsync(prompt, Array.Empty<ChatAttachment>(), null, cancellationToken, inspectPrompt: false);

        public Task<AgentAskResult> AskAsync(
            string prompt,
            IReadOnlyList<ChatAttachment> attachments,
            IReadOnlyList<AgentHistoryItem>? history,
            CancellationToken cancellationToken) =>
            AskAsync(prompt, attachments, history, cancellationToken, inspectPrompt: true);

        private async Task<AgentAskResult> AskAsync(
            string prompt,
            IReadOnlyList<ChatAttachment> attachments,
            IReadOnlyList<AgentHistoryItem>? history,
            CancellationToken cancellationToken,
            bool inspectPrompt)
        {
            var result = await chatAi.AskAgentAsync(prompt, attachments, history, cancellationToken, inspectPrompt).ConfigureAwait(false);
            // The gateway reports a cancelled request as a timeout failure; a cancelled run still
            // ends as cancelled, not as an error.
            if (result.WasCancelled || cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            return result.Ok ? AgentAskResult.Success(result.Text)
                : result.WasRejected ? AgentAskResult.Rejection(result.Error)
                : AgentAskResult.Failure(result.Error);
        }
    }

    private sealed class Actions(AgentExecutor executor, Dispatcher dispatcher) : IAgentActionRunner
    {
        public AgentActionOutcome Run(AgentAction action) =>
            dispatcher.CheckAccess() ? executor.Execute(action) : dispatcher.Invoke(() => executor.Execute(action));
    }
}
