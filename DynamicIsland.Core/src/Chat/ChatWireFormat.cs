using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DynamicIsland.Core.Chat;

/// <summary>
/// Codec JSON berkontrak stabil antar-aplikasi (<c>camelCase</c>, enum sebagai
/// string). Nama event SSE adalah konstanta bersama.
/// </summary>
/// <remarks>
/// Deserialisasi memakai <see cref="TryDeserialize"/>: payload dari server
/// tidak dijamin lengkap, sehingga exception JSON tidak boleh
/// merobohkan pembacaan SSE.
/// </remarks>
public static class ChatWireFormat
{
    /// <summary>Nama event SSE yang membawa satu pesan (JSON = <see cref="WireMessage"/>).</summary>
    public const string MessageEvent = "message";

    /// <summary>Nama event ping.</summary>
    public const string PingEvent = "ping";

    /// <summary>
    /// Field names are camelCase on write but matched case-insensitively on read, so PascalCase
    /// senders still parse; null fields are omitted from output.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Payload siaga saat deserialisasi gagal; bukan pengembalian nol.</summary>
    public static ChatMessage Empty { get; } = new(
        string.Empty, ChatPlatform.Unknown, string.Empty, string.Empty,
        DateTimeOffset.MinValue);

    /// <summary>
    /// Menyerialkan pesan sebagai payload event <c>message</c> (normalisasi
    /// dilakukan oleh producer; serializer ini tidak menyematkan logika
    /// sanitasi).
    /// </summary>
    public static string Serialize(ChatMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        return JsonSerializer.Serialize(
            new WireMessage
            {
                Id = message.Id,
                Platform = message.Platform.ToString(),
                Author = message.Author,
                Text = message.Text,
                Channel = string.IsNullOrEmpty(message.Channel) ? null : message.Channel,
                // Wire format memakai epoch-milidetik int64.
                SentAt = message.SentAt.ToUnixTimeMilliseconds(),
            },
            Options);
    }

    /// <summary>Alias untuk <see cref="Serialize"/>.</summary>
    public static string SerializePayload(ChatMessage message) => Serialize(message);

    /// <summary>
    /// Mendeserialisasi payload dan menormalisasinya. Payload tidak valid
    /// mengembalikan <c>false</c> tanpa melempar exception. Pesan tanpa teks
    /// efektif pun ditolak, sedangkan platform asing menjadi
    /// <see cref="ChatPlatform.Unknown"/>.
    /// </summary>
    /// <param name="json">Payload event SSE (bukan blok wrapper apa pun).</param>
    /// <param name="message">
    /// Pesan hasil normalisasi; selalu terisi, termasuk
    /// <see cref="Empty"/> pada kegagalan.
    /// </param>
    /// <param name="error">Deskripsi galat; <c>null</c> pada sukses.</param>
    public static bool TryDeserialize(string json, out ChatMessage message, out string? error)
    {
        // Both out values are set before any early return, so callers always get Empty and a null
        // error unless a later step overwrites them.
        message = Empty;
        error = null;

        if (string.IsNullOrWhiteSpace(json))
        {
            error = "payload kosong";
            return false;
        }

        try
        {
            var wire = JsonSerializer.Deserialize<WireMessage>(json, Options);
            if (wire is null)
            {
                error = "payload null";
                return false;
            }

            // Whitespace-only text is rejected before sanitizing; messages emptied by Sanitized
            // are caught afterwards through HasContent.
            if (string.IsNullOrWhiteSpace(wire.Text))
            {
                error = "pesan tanpa teks";
                return false;
            }

            message = new ChatMessage(
                    wire.Id ?? string.Empty,
                    ParsePlatform(wire.Platform),
                    wire.Author ?? string.Empty,
                    wire.Text,
                    FromUnixMilliseconds(wire.SentAt),
                    wire.Channel ?? string.Empty)
                .Sanitized();

            // This can return false with error still null when sanitizing leaves no content;
            // message then holds the sanitized result, not Empty.
            return message.HasContent;
        }
        catch (JsonException exception)
        {
            error = exception.Message;
            return false;
        }
    }

    private static ChatPlatform ParsePlatform(string? text)
    {
        // TryParse also accepts numeric strings such as "7", so IsDefined is what sends undeclared
        // numbers to Unknown.
        return Enum.TryParse<ChatPlatform>(text, ignoreCase: true, out var platform)
               && Enum.IsDefined(platform)
            ? platform
            : ChatPlatform.Unknown;
    }

    private static DateTimeOffset FromUnixMilliseconds(long milliseconds)
    {
        // A missing SentAt deserializes as 0, so zero and negative values are stamped with the
        // receive time.
        if (milliseconds <= 0)
        {
            return DateTimeOffset.UtcNow;
        }

        try
        {
            var parsed = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
            var now = DateTimeOffset.UtcNow;

            // Batas statis: nilai di luar rentang realistis umumnya hasil
            // salah-satuan (detik di slot milidetik), bukan masa depan sungguhan.
            return parsed < now.AddYears(-5) || parsed > now.AddDays(1) ? now : parsed;
        }
        catch (ArgumentOutOfRangeException)
        {
            return DateTimeOffset.UtcNow;
        }
    }

    private sealed class WireMessage
    {
        public string? Id { get; set; }
        public string? Platform { get; set; }
        public string? Author { get; set; }
        public string? Text { get; set; }
        public string? Channel { get; set; }

        /// <summary>Epoch milidetik (int64), sesuai wire format.</summary>
        public long SentAt { get; set; }
    }
}
