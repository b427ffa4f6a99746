using System.Text.Json.Serialization;

namespace DynamicIsland.Core.Shelf;

/// <summary>Kind of item on the file shelf.</summary>
public enum ShelfKind
{
    /// <summary>Text note or clipboard snippet.</summary>
    Text,
    /// <summary>File or directory path.</summary>
    Path,
    /// <summary>URL.</summary>
    Url,
    /// <summary>PowerShell script.</summary>
    Script,
    /// <summary>The pinned teleprompter script; clicking it opens the editor.</summary>
    Teleprompter,
}
