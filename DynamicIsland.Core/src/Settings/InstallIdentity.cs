namespace DynamicIsland.Core.Settings;

/// <summary>
/// Pure validation + generation for the per-install identity.
/// </summary>
/// <remarks>
/// Kept separate from the settings model so the accept/reject contract is
/// unit-testable on its own.
/// </remarks>
public static class InstallIdentity
{
    /// <summary>Shortest identity accepted as distinct.</summary>
    public const int MinLength = 8;

    /// <summary>
    /// Longest identity accepted. Generated identities are 32 characters;
    /// the bound keeps a hand-edited value from growing without limit.
    /// </summary>
    public const int MaxLength = 64;

    /// <summary>
    /// A fresh identity value: lowercase hex uuid, no dashes (32 chars).
    /// </summary>
    public static string Create() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// The canonical stored form of a candidate, or empty when no distinct
    /// identity can be made from it: trim, then accept only
    /// <see cref="MinLength"/>..<see cref="MaxLength"/> characters drawn from
    /// ASCII letters, digits, and dashes.
    /// </summary>
    /// <remarks>The caller decides the fallback when this returns empty.</remarks>
    public static string Normalize(string value)
    {
        // Null, empty and all-whitespace values give empty, which IsValid treats as "no identity".
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        // The length is checked after trimming, so surrounding spaces neither count toward
        // MinLength nor push a value past MaxLength.
        if (trimmed.Length < MinLength || trimmed.Length > MaxLength)
        {
            return string.Empty;
        }

        foreach (var ch in trimmed)
        {
            // char.IsAsciiLetterOrDigit rejects non-ASCII letters and digits. Case is kept as
            // entered, so "ABC" and "abc" stay distinct identities.
            if (!char.IsAsciiLetterOrDigit(ch) && ch != '-')
            {
                return string.Empty;
            }
        }

        return trimmed;
    }

    /// <summary>
    /// True when a usable identity can be made from the candidate.
    /// </summary>
    public static bool IsValid(string value) => Normalize(value).Length > 0;
}
