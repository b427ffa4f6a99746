using System.Text;

namespace DynamicIsland.Core.ChatAi;

/// <summary>
/// Bentuk <c>messages</c> untuk Chat Completions server — memilih antara teks polos dan
/// teks-plus-gambar.
/// </summary>
public static class GatewayMessages
{
    /// <summary>
    /// Pesan pengguna utama. Lampiran gambar menjadi bagian <c>image_url</c>, sedangkan
    /// dokumen/teks dikirim sebagai teks hasil ekstraksi.
    /// </summary>
    public static Message UserWithAttachments(string text, IReadOnlyList<ChatAttachment>? attachments)
    {
        var safeAttachments = attachments?.Where(item => item is not null).ToList() ?? new List<ChatAttachment>();
        if (safeAttachments.Count == 0) return new Message("user", text ?? string.Empty);
        // With no image present, document text is merged into a single plain string instead of a
        // parts list.
        if (!safeAttachments.Any(item => item.Kind == ChatAttachmentKind.Image))
            return new Message("user", ComposeText(text, safeAttachments));

        var parts = new List<object>(safeAttachments.Count + 1);
        foreach (var attachment in safeAttachments)
        {
            // Non-image attachments with no extracted text are left out entirely.
            if (attachment.Kind == ChatAttachmentKind.Image)
                parts.Add(new { type = "image_url", image_url = new { url = attachment.ImageDataUri() } });
            else if (!string.IsNullOrWhiteSpace(attachment.ExtractedText))
                parts.Add(new
                {
                    type = "text",
                    text = $"[Lampiran: {attachment.FileName}]\n{attachment.ExtractedText}",
                });
        }
        // The user's text goes last, after all attachments; if it is blank, "Lihat lampiran."
        // stands in so the message still has a text part.
        parts.Add(new
        {
            type = "text",
            text = string.IsNullOrWhiteSpace(text) ? "Lihat lampiran." : text,
        });
        return new Message("user", parts);
    }

    /// <summary>
    /// Gabungkan teks pesan dan lampiran dokumen menjadi teks polos. Dipakai saat tidak ada
    /// lampiran gambar.
    /// </summary>
    public static string ComposeText(string? text, IReadOnlyList<ChatAttachment> attachments)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(text)) sb.Append(text.Trim());
        foreach (var attachment in attachments)
        {
            if (string.IsNullOrWhiteSpace(attachment.ExtractedText)) continue;
            // Blocks are separated by a blank line. With no user text, the first attachment block
            // starts without one.
            if (sb.Length > 0) sb.Append("\n\n");
            sb.Append("[Lampiran: ").Append(attachment.FileName).Append("]\n");
            sb.Append(attachment.ExtractedText);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Ubah riwayat <see cref="ChatAiMessage"/> menjadi bentuk <c>messages</c> Chat Completions.
    /// Pesan <c>System</c> dan pesan kosong diabaikan.
    /// </summary>
    public static List<Message> FromHistory(IReadOnlyList<ChatAiMessage> history)
    {
        var result = new List<Message>(history.Count);
        foreach (var message in history)
        {
            if (message.Role == ChatAiRole.System || !message.HasContent) continue;
            // Every role other than Assistant is sent as "user", since System messages were
            // already skipped above.
            var role = message.Role == ChatAiRole.Assistant ? "assistant" : "user";
            result.Add(new Message(role, message.Text));
        }
        return result;
    }

    /// <summary>Satu pesan percakapan.</summary>
    public sealed record Message(string Role, object Content);
}
