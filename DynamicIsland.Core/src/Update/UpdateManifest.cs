namespace DynamicIsland.Core.Update;

/// <summary>
/// What the update server announces: the newer version, where its installer is, and the SHA-256
/// the downloaded installer must match before it is run.
/// </summary>
public sealed record UpdateManifest(Version Version, string InstallerUrl, string Sha256);

/// <summary>
/// Keeps the automatic update check to at most once a day.
/// </summary>
public static class UpdateSchedule
{
    private static readonly TimeSpan Interval = TimeSpan.FromDays(1);

    /// <summary>True when there was no check before, or the last one is at least a day old.</summary>
    public static bool IsDue(DateTimeOffset? lastCheckedUtc, DateTimeOffset nowUtc)
        => lastCheckedUtc is not { } last || nowUtc - last >= Interval;
}
