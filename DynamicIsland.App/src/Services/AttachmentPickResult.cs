using DynamicIsland.Core.ChatAi;

namespace DynamicIsland.App.Services;

/// <summary>Hasil memilih atau mengunggah satu lampiran: lampiran, atau alasan gagal.</summary>
public readonly record struct AttachmentPickResult(ChatAttachment? Attachment, string Error)
{
    /// <summary>
    /// Success depends only on the attachment. Error is ignored whenever an attachment is present.
    /// </summary>
    public bool Ok => Attachment is not null;

    public static AttachmentPickResult Fail(string error) => new(null, error);

    /// <summary>
    /// On success, Error is the empty string, never null.
    /// </summary>
    public static AttachmentPickResult Success(ChatAttachment attachment) => new(attachment, string.Empty);
}
