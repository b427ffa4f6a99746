/*
 * Stores local chat sessions as indented camel-case JSON and keeps the stored list bounded.
 * TryRead parses text, rejecting unreadable JSON, a null result or a version newer than
 * CurrentVersion. It passes the items it accepts through Trim. Write stamps CurrentVersion and
 * runs the same Trim before serializing, so reading and writing both merge duplicate ids and keep
 * at most 50 conversations. Read returns Empty when TryRead fails. TitleFrom turns a request into
 * a single-line display title.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DynamicIsland.Core.ChatAi;

/// <summary>
/// Satu sesi chat lokal: turn plus waktu awal dan akhir.
/// </summary>
public sealed record ChatHistoryItem(
    string Id,
    string Title,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<ChatTurnData> Turns);

/// <summary>
/// Local chat history file, serialized as JSON.
/// </summary>
public sealed record ChatHistoryFile(
    int Version,
    IReadOnlyList<ChatHistoryItem> Items)
{
    public const int CurrentVersion = 1;
    public const int MaxConversations = 50;
    public const int TitleLength = 40;

    public static ChatHistoryFile Empty { get; } = new(CurrentVersion, Array.Empty<ChatHistoryItem>());

    /// <summary>
    /// Case-insensitive matching on read accepts property names in any casing, while writing uses
    /// camel case and omits null properties.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public static string TitleFrom(string request)
    {
        var normalized = (request ?? string.Empty)
            .Trim()
            .Replace('\r', ' ')
            .Replace('\n', ' ');
        // Each pass halves runs of spaces until none remain, e.g. "a    b" becomes "a  b" and then
        // "a b".
        while (normalized.Contains("  ", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("  ", " ", StringComparison.Ordinal);
        }

        if (normalized.Length == 0)
        {
            return "Percakapan baru";
        }

        // Longer text is cut to 40 characters with trailing spaces removed and "…" appended, so a
        // 45-character request yields at most 41 characters.
        return normalized.Length <= TitleLength
            ? normalized
            : normalized[..TitleLength].TrimEnd() + "…";
    }

    /// <summary>
    /// Failures are hidden here, so a caller that might save the result should use TryRead and skip
    /// saving when it returns false.
    /// </summary>
    public static ChatHistoryFile Read(string json)
        => TryRead(json, out var file) ? file : Empty;

    /// <summary>
    /// Membaca riwayat. JSON yang rusak atau versinya lebih baru menghasilkan
    /// false sehingga pemanggil tidak menimpa data lama.
    /// </summary>
    public static bool TryRead(string json, out ChatHistoryFile file)

    {
        file = Empty;
        if (string.IsNullOrWhiteSpace(json))
        {
            // Blank input counts as a successful read of Empty, unlike corrupt JSON, so an empty
            // file can safely be overwritten.
            return true;
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<ChatHistoryFile>(json, Options);
            if (parsed is null || parsed.Version > CurrentVersion)
            {
                return false;
            }

            // A missing "items" property deserializes as null and is replaced with an empty array.
            file = parsed with { Items = parsed.Items is null ? Array.Empty<ChatHistoryItem>() : Sanitize(parsed.Items) };
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Serializes a modified copy, so this instance keeps its own version and items.
    /// </summary>
    public string Write()
        => JsonSerializer.Serialize(this with
        {
            Version = CurrentVersion,
            Items = Sanitize(Items)
        }, Options);

    /// <summary>
    /// Hanya objek JSON yang memuat properti "items" dianggap sebagai riwayat;
    /// bentuk lain, misalnya array, ditolak.
    /// </summary>
    public static bool LooksLikeHistory(string json)
        => !string.IsNullOrWhiteSpace(json)
           && json.TrimStart().StartsWith('{')
           && json.Contains("\"items\"", StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<ChatHistoryItem> Trim(IReadOnlyList<ChatHistoryItem> items)
    {
        // A null list is treated like an empty one instead of throwing.
        if (items is null || items.Count == 0)
        {
            return Array.Empty<ChatHistoryItem>();
        }

        // Entri dengan id yang sama (tanpa membedakan huruf besar-kecil)
        // disatukan; yang dipertahankan adalah versi terbaru.
        var newestFirst = items
            .Where(item => item is not null && !string.IsNullOrWhiteSpace(item.Id))
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(item => item.UpdatedAt).First())
            .OrderByDescending(item => item.UpdatedAt);

        // Only the 50 most recently updated conversations survive, e.g. with 60 distinct ids the
        // 10 oldest are dropped.
        return newestFirst.Take(MaxConversations).ToList();
    }

    private static IReadOnlyList<ChatHistoryItem> Sanitize(IReadOnlyList<ChatHistoryItem> items)
        => Trim(items);
}
