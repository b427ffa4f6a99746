namespace DynamicIsland.Core.Providers;

/// <summary>
/// Mengenali platform chat (Telegram, Discord) dari identitas notifikasi.
/// Pencocokan substring dan case-insensitif.
/// </summary>
public static class NotificationPlatforms
{
    /// <summary>Deteksi platform dari nama aplikasi, judul, dan isi notifikasi.</summary>
    public static NotificationPlatform Detect(string appName, string title = null, string detail = null)
    {
        // Nama aplikasi saja tidak selalu cukup, jadi judul/isi ikut dicek.
        string haystack = $"{appName} {title} {detail}";
        // Lowercasing once with the invariant culture allows ordinal Contains checks that stay
        // case-insensitive. Null title or detail interpolates as empty.
        string normalized = haystack.ToLowerInvariant();

        // Telegram is checked first, so text that mentions both platforms is classified as
        // Telegram.
        if (normalized.Contains("telegram", StringComparison.Ordinal))
        {
            return NotificationPlatform.Telegram;
        }

        return normalized.Contains("discord", StringComparison.Ordinal)
            ? NotificationPlatform.Discord
            : NotificationPlatform.Other;
    }
}
