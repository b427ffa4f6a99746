namespace DynamicIsland.Core.ChatAi
{
    /// <summary>
    /// Each overload with more inputs falls back to the one with fewer, so an implementation only
    /// has to supply the prompt-only call.
    /// </summary>
    public interface IAgentBrain
    {
        /// <summary>Sends <paramref name="prompt"/> and returns the assistant reply.</summary>
        Task<AgentAskResult> AskAsync(string prompt, CancellationToken cancellationToken);

        /// <summary>
        /// Sends <paramref name="prompt"/> with <paramref name="attachments"/>. Unless an
        /// implementation overrides it, the attachments are dropped and only the prompt is sent.
        /// </summary>
        Task<AgentAskResult> AskAsync(
            string prompt,
            IReadOnlyList<ChatAttachment> attachments,
            CancellationToken cancellationToken)
            => AskAsync(prompt, cancellationToken);

        /// <summary>
        /// Sends <paramref name="history"/>, then <paramref name="prompt"/>, and returns the
        /// assistant reply. Unless an implementation overrides it, the history is dropped.
        /// </summary>
        Task<AgentAskResult> AskAsync(
            string prompt,
            IReadOnlyList<ChatAttachment> attachments,
            IReadOnlyList<AgentHistoryItem>? history,
            CancellationToken cancellationToken)
            => AskAsync(prompt, attachments, cancellationToken);
    }

    /// <summary>
    /// A prior user or assistant turn sent ahead of a new prompt. The structure
    /// is part of the provider request, so user text cannot close its own quote
    /// and impersonate an earlier message.
    /// </summary>
    public readonly record struct AgentHistoryItem(string Role, string Content)
    {
        /// <summary>
        /// Turns with any other role or no content are unusable and should not be sent ahead of a
        /// prompt.
        /// </summary>
        public bool IsUsable => (Role == "user" || Role == "assistant") && !string.IsNullOrWhiteSpace(Content);
    }

    /// <summary>
    /// Error holds the transport message on Failure and the text for the user on Rejection;
    /// Rejected tells the two apart.
    /// </summary>
    public readonly record struct AgentAskResult(bool Ok, string Text, string Error, bool Rejected)
    {
        public static AgentAskResult Success(string text) => new(true, text, string.Empty, false);

        /// <summary>
        /// Failure leaves Rejected false, so the caller shows this text through its generic error
        /// reply, which falls back to stock wording when the text is empty.
        /// </summary>
        public static AgentAskResult Failure(string error) => new(false, string.Empty, error, false);

        /// <summary>
        /// The bridge refused the request with a reply for the user (a safety filter,
        /// no model key installed) — as opposed to a transport failure, which is
        /// <see cref="Failure"/> and goes through the generic error reply.
        /// </summary>
        public static AgentAskResult Rejection(string reply) => new(false, string.Empty, reply, true);
    }

    /// <summary>
    /// The outcome of carrying out one device action, kept apart from
    /// <see cref="AgentAskResult"/>, which carries the assistant's reply.
    /// </summary>
    public readonly record struct AgentActionOutcome(bool Ok, string Detail, string Data = "")
    {
        public static AgentActionOutcome Success(string detail, string data = "") => new(true, detail, data);

        /// <summary>
        /// A failed outcome never carries Data; it stays empty.
        /// </summary>
        public static AgentActionOutcome Failure(string detail) => new(false, detail);
    }
}
