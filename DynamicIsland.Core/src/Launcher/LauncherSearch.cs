namespace DynamicIsland.Core.Launcher;

/// <summary>
/// One launchable app found in the Start Menu. SearchText is the lower-case text a query is
/// matched against; Source tells where the entry was found.
/// </summary>
public sealed record LauncherEntry(string CleanName, string Target, string Source, string SearchText);

/// <summary>
/// The scanned apps as one snapshot, so a search never sees a half-finished scan.
/// </summary>
public sealed class LauncherCatalog(IReadOnlyList<LauncherEntry> entries)
{
    public IReadOnlyList<LauncherEntry> Entries { get; } = entries;

    public int Count => Entries.Count;
}

/// <summary>A search hit; a higher score is a better match.</summary>
public sealed record LauncherMatch(LauncherEntry Entry, int Score);

/// <summary>
/// Ranks catalog entries for the launcher panel, the same tiers the agent's app lookup uses.
/// </summary>
public static class LauncherSearch
{
    private const int ExactName = 3;
    private const int NamePrefix = 2;
    private const int Substring = 1;

    /// <summary>
    /// Best first: exact name, then name prefix, then substring of SearchText, each tier in catalog
    /// order. A blank query matches nothing, since every entry would contain it.
    /// </summary>
    public static IReadOnlyList<LauncherMatch> Search(IReadOnlyList<LauncherEntry> entries, string query, int limit = 20)
    {
        var needle = query.Trim();
        if (needle.Length == 0)
        {
            return [];
        }

        return entries
            .Select(entry => new LauncherMatch(entry, Score(entry, needle)))
            .Where(match => match.Score > 0)
            .OrderByDescending(match => match.Score)
            .Take(limit)
            .ToList();
    }

    private static int Score(LauncherEntry entry, string needle)
    {
        if (string.Equals(entry.CleanName, needle, StringComparison.OrdinalIgnoreCase))
        {
            return ExactName;
        }

        if (entry.CleanName.StartsWith(needle, StringComparison.OrdinalIgnoreCase))
        {
            return NamePrefix;
        }

        return entry.SearchText.Contains(needle, StringComparison.OrdinalIgnoreCase) ? Substring : 0;
    }
}
