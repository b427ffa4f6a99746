/*
 * Describes a file attached to a chat and provides helpers that classify files by media type or
 * extension and turn a local image into a data URI. MediaTypeOf maps a file name through
 * ExtensionOf to a media type, and KindOf sorts a media type into image, document, data or other.
 * Every type MediaTypeOf can return maps to a kind other than Other, except the octet-stream
 * fallback. The size and count limits are only declared here.
 */
using System;
using System.IO;

namespace DynamicIsland.Core.ChatAi;

public sealed record ChatAttachment(
    string Id,
    string FileName,
    string MediaType,
    ChatAttachmentKind Kind,
    long Bytes,
    int? Width,
    int? Height,
    string LocalPath,
    string? ExtractedText = null)
{
    /// <summary>
    /// The per-file limit is 5 MiB (5,242,880 bytes) and the total is 10 MiB (10,485,760 bytes).
    /// This record does not check either one.
    /// </summary>
    public const long MaxBytesPerFile = 5L * 1024 * 1024;
    public const long MaxBytesTotal = 10L * 1024 * 1024;
    public const int MaxCount = 5;

    /// <summary>
    /// A blank or whitespace-only Id counts as not uploaded.
    /// </summary>
    public bool IsUploaded => !string.IsNullOrWhiteSpace(Id);

    public string? ImageDataUri()
    {
        // Non-image kinds and files that are missing give null without any read.
        if (Kind != ChatAttachmentKind.Image || !File.Exists(LocalPath))
        {
            return null;
        }

        try
        {
            // The whole file is loaded into memory, and the Base64 text is about four thirds of
            // its size.
            byte[] bytes = File.ReadAllBytes(LocalPath);
            string base64 = Convert.ToBase64String(bytes);
            // MediaType is used as stored, so "image/png" gives "data:image/png;base64,...".
            return "data:" + MediaType + ";base64," + base64;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static ChatAttachmentKind KindOf(string? mediaType)
    {
        if (string.IsNullOrWhiteSpace(mediaType))
        {
            return ChatAttachmentKind.Other;
        }

        // Parameters are stripped and case is ignored, so " Image/PNG; charset=x" becomes
        // "image/png", which is an Image.
        string type = mediaType.Trim().ToLowerInvariant();
        int semicolon = type.IndexOf(';');
        if (semicolon >= 0)
        {
            type = type.Substring(0, semicolon).Trim();
        }

        return type switch
        {
            "image/png" or "image/gif" or "image/bmp" or "image/jpeg" or "image/webp" => ChatAttachmentKind.Image,
            "text/plain" or "application/pdf" or "application/msword" or
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document" or
                "text/markdown" => ChatAttachmentKind.Document,
            "text/csv" or "application/json" or
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" or
                "application/vnd.ms-excel" => ChatAttachmentKind.Data,
            _ => ChatAttachmentKind.Other
        };
    }

    public static string ExtensionOf(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return string.Empty;
        }

        // A dot at position 0 or no dot gives an empty result (".gitignore", "readme"), and so
        // does a trailing dot ("a."). "Photo.JPG" gives "jpg".
        int dot = fileName.LastIndexOf('.');
        return dot <= 0 || dot == fileName.Length - 1
            ? string.Empty
            : fileName[(dot + 1)..].ToLowerInvariant();
    }

    public static string MediaTypeOf(string? fileName)
    {
        // An unknown or empty extension falls back to application/octet-stream, which KindOf
        // treats as Other.
        return ExtensionOf(fileName) switch
        {
            "png" => "image/png",
            "jpg" or "jpeg" => "image/jpeg",
            "gif" => "image/gif",
            "webp" => "image/webp",
            "bmp" => "image/bmp",
            "pdf" => "application/pdf",
            "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            "doc" => "application/msword",
            "txt" => "text/plain",
            "md" => "text/markdown",
            "csv" => "text/csv",
            "json" => "application/json",
            "xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            "xls" => "application/vnd.ms-excel",
            _ => "application/octet-stream"
        };
    }
}
