using DynamicIsland.Core.ChatAi;

namespace DynamicIsland.Core.Chat;

/// <summary>
/// One message relayed by the chat server from a public platform, as the island shows it.
/// </summary>
public sealed record ChatMessage(
    string Id,
    ChatPlatform Platform,
    string Author,
    string Text,
    DateTimeOffset SentAt,
    string Channel = "")
{
    /// <summary>Longest text kept; the island shows only a preview.</summary>
    private const int MaxTextLength = 500;

    public bool HasContent => !string.IsNullOrWhiteSpace(Text);

    public string PlatformLabel => Platform switch
    {
        ChatPlatform.Discord => "Discord",
        ChatPlatform.Telegram => "Telegram",
        ChatPlatform.YouTube => "YouTube",
        _ => "Chat",
    };

    /// <summary>
    /// Trims the names, normalizes the text with the same rules as chat AI messages, and sends an
    /// undeclared platform to Unknown.
    /// </summary>
    public ChatMessage Sanitized() => this with
    {
        Id = (Id ?? string.Empty).Trim(),
        Author = (Author ?? string.Empty).Trim(),
        Channel = (Channel ?? string.Empty).Trim(),
        Text = ChatAiMessage.Normalize(Text, MaxTextLength),
        Platform = Enum.IsDefined(Platform) ? Platform : ChatPlatform.Unknown,
    };
}
