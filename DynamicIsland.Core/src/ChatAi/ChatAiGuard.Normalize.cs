using System.Text.RegularExpressions;

namespace DynamicIsland.Core.ChatAi;

public static partial class ChatAiGuard
{
    /// <summary>
    /// Lower-cases the text and folds every run of whitespace, line breaks included, to one
    /// space, which is the form the pattern lists are written in.
    /// </summary>
    private static string Normalize(string text) =>
        Whitespace().Replace(text.ToLowerInvariant(), " ").Trim();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
