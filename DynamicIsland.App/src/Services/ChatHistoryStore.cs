using System.IO;
using DynamicIsland.Core.ChatAi;

namespace DynamicIsland.App.Services;

/// <summary>
/// Saves the chat page's finished conversations to one JSON file under LocalAppData, so the
/// history overlay can list and reopen them after a restart.
/// </summary>
public static class ChatHistoryStore
{
    private static readonly object Gate = new();

    /// <summary>Location of the history file.</summary>
    public static string Path =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DynamicIsland", "chat-history.json");

    /// <summary>Saved conversations, newest first; empty when the file is missing or unreadable.</summary>
    public static IReadOnlyList<ChatHistoryItem> Load()
    {
        lock (Gate)
        {
            return TryReadFile(out var file) ? file.Items : Array.Empty<ChatHistoryItem>();
        }
    }

    /// <summary>
    /// Ids of every saved conversation; their attachment folders are kept. Throws when the file
    /// cannot be read, because it may still name conversations whose folders must not be swept.
    /// </summary>
    public static IReadOnlyCollection<string> KnownIds()
    {
        lock (Gate)
        {
            return TryReadFile(out var file)
                ? file.Items.Select(item => item.Id).ToList()
                : throw new InvalidDataException("Riwayat chat tidak terbaca");
        }
    }

    /// <summary>
    /// Adds or replaces a conversation and returns the ids of the old conversations dropped to stay
    /// within <see cref="ChatHistoryFile.MaxConversations"/>.
    /// </summary>
    public static IReadOnlyList<string> Append(ChatHistoryItem item)
    {
        lock (Gate)
        {
            // An unreadable or newer file is left alone rather than overwritten.
            if (!TryReadFile(out var file))
            {
                return Array.Empty<string>();
            }

            var merged = new List<ChatHistoryItem> { item };
            merged.AddRange(file.Items.Where(old => !string.Equals(old.Id, item.Id, StringComparison.OrdinalIgnoreCase)));
            var kept = ChatHistoryFile.Trim(merged);
            var keptIds = kept.Select(conversation => conversation.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var dropped = merged.Where(conversation => !keptIds.Contains(conversation.Id)).Select(conversation => conversation.Id).ToList();
            Write(new ChatHistoryFile(ChatHistoryFile.CurrentVersion, kept));
            return dropped;
        }
    }

    public static bool Remove(string id)
    {
        lock (Gate)
        {
            if (!TryReadFile(out var file))
            {
                return false;
            }

            var rest = file.Items.Where(item => !string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase)).ToList();
            return rest.Count != file.Items.Count
                   && Write(new ChatHistoryFile(ChatHistoryFile.CurrentVersion, rest));
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            Write(ChatHistoryFile.Empty);
        }
    }

    private static bool TryReadFile(out ChatHistoryFile file)
    {
        file = ChatHistoryFile.Empty;
        try
        {
            var path = Path;
            if (!File.Exists(path))
            {
                return true;
            }
            if (ChatHistoryFile.TryRead(File.ReadAllText(path), out file))
            {
                return true;
            }
            Log.Warn("Riwayat chat rusak atau dari versi lebih baru; tidak ditimpa");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Riwayat chat tidak terbaca: {ex.Message}");
        }
        return false;
    }

    private static bool Write(ChatHistoryFile file)
    {
        try
        {
            var path = Path;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            File.WriteAllText(path, file.Write());
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Riwayat chat tidak bisa disimpan: {ex.Message}");
            return false;
        }
    }
}
