using System.IO;

namespace DynamicIsland.App.Services;

/// <summary>
/// Keeps each conversation's attachment copies in a folder of its own under LocalAppData, so
/// deleting a conversation (or finding one no longer in the history) removes its files too.
/// </summary>
public static class ChatAttachmentStore
{
    /// <summary>Parent folder of all conversation folders.</summary>
    public static string Root =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DynamicIsland", "attachments");

    /// <summary>The folder of one conversation; characters not allowed in a file name become '_'.</summary>
    public static string FolderFor(string conversationId)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string((conversationId ?? string.Empty).Trim()
            .Select(c => invalid.Contains(c) || c == '.' ? '_' : c).ToArray());
        return Path.Combine(Root, safe.Length == 0 ? "_" : safe);
    }

    public static void Delete(string conversationId) => DeleteFolder(FolderFor(conversationId));

    public static void DeleteAll() => DeleteFolder(Root);

    /// <summary>Deletes the folders of conversations that are not in <paramref name="knownIds"/>.</summary>
    public static void Sweep(IEnumerable<string> knownIds)
    {
        var root = Root;
        if (!Directory.Exists(root))
        {
            return;
        }

        var keep = knownIds.Select(FolderFor).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in Directory.EnumerateDirectories(root).ToList())
        {
            if (!keep.Contains(folder))
            {
                DeleteFolder(folder);
            }
        }
    }

    private static void DeleteFolder(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Folder lampiran tidak bisa dihapus: {ex.Message}");
        }
    }
}
